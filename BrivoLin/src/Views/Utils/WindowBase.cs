using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Is the class behind the XAML defined windows.
    /// It provides:
    /// - the basic event responses to user UI actions ie. OK,  Cancel and HIDE (cancel and hide not available for Dialogs)
    /// - the calls to its view model
    /// </summary>
    public class WindowBase : Window
    {
        /// <summary>
        /// Value handed to ExternalUICallback when ShowExternalUI becomes true.
        /// </summary>
        public static readonly DependencyProperty ExternalUIParamProperty =
        DependencyProperty.Register(
            nameof(ExternalUIParam),
            typeof(object),
            typeof(WindowBase)
        );

        /// <summary>
        /// Acts as a trigger: setting it true runs ExternalUICallback once, after which it resets
        /// itself to false so it can fire again.
        /// </summary>
        public static readonly DependencyProperty ShowExternalUIProperty =
        DependencyProperty.Register(
            nameof(ShowExternalUI),
            typeof(bool),
            typeof(WindowBase),
            new UIPropertyMetadata(
                false,
                OnShowExternalUIChanged
            )
        );

        /// <summary>
        /// Holds the callback's return value; it stays 0 when no callback is set.
        /// </summary>
        public static readonly DependencyProperty ExternalUIResultProperty =
            DependencyProperty.Register(
                nameof(ExternalUIResult),
                typeof(int),
                typeof(WindowBase),
                new UIPropertyMetadata(0)
            );

        private bool _exitConfirmed;

        #region Public Constructors

        /// <summary>
        /// CTOR. It hooks the Loaded and IsVisibleChanged events for the window.
        /// </summary>
        public WindowBase()
        {
            // Hooked in the constructor so every derived window reports loading and visibility to
            // its view model.
            Loaded += Window_Loaded;
            IsVisibleChanged += OnWindowVisibilityChanged;

            // Not a XAML button, exists here so that their view models can use it
            OkCommand = new RelayCommand((param) => OkClicked());
        }

        /// <summary>
        /// CTOR. An explicit construction so that a DataContext is passed immediately and available within the CTOR.
        /// </summary>
        public WindowBase(WindowVM viewModel) : this()
        {
            // The view model is set before the derived constructor runs, so XAML bindings see it
            // from the start.
            if (viewModel == null)
            {
                throw new ArgumentNullException(nameof(viewModel));
            }
            DataContext = viewModel;
        }

        #endregion Public Constructors

        #region Protected Methods

        public Func<IntPtr, object, int> ExternalUICallback { get; set; }

        public RelayCommand OkCommand { get; protected set; }

        public object ExternalUIParam
        {
            get { return GetValue(ExternalUIParamProperty); }
            set { SetValue(ExternalUIParamProperty, value); }
        }

        public int ExternalUIResult
        {
            get { return (int)GetValue(ExternalUIResultProperty); }
            set { SetValue(ExternalUIResultProperty, value); }
        }

        public bool ShowExternalUI
        {
            get { return (bool)GetValue(ShowExternalUIProperty); }
            set { SetValue(ShowExternalUIProperty, value); }
        }

        public static void OnShowExternalUIChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            WindowBase window = s as WindowBase;
            bool newValue = (bool)e.NewValue;
            bool oldValue = (bool)e.OldValue;

            // Only a change to true starts the callback; the reset to false below also comes here
            // and returns at once.
            if(!newValue || newValue == oldValue)
            {
                return;
            }
            if(window.ExternalUICallback != null)
            {
                // The handle is zero until the window has been shown.
                IntPtr handle = new WindowInteropHelper(window).Handle;
                var result = window.ExternalUICallback(handle, window.ExternalUIParam);
                window.ExternalUIResult = result;
            }
            // Always reset the show UI flag
            window.ShowExternalUI = false;
        }

        /// <summary>
        /// Overrides base OnClosing to offer a confirmation of Cancel process if the VM provides feedback for consideration.
        /// If the cancel process is confirmed the Closing event proceeds
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A close by OK, with DialogResult true, or by a Cancel that was already confirmed skips the cancel
            // confirmation; any other close, including the title bar close button, asks the view model and can be refused.
            if (!_exitConfirmed && (DialogResult == null || DialogResult == false) &&
                DataContext is IConfirmOnExitVM && !(DataContext as IConfirmOnExitVM).ConfirmOnCancel())
                {
                    e.Cancel = true;
                    return;
                }
                // The base Closing event is raised only when the close is not refused, so Closing
                // subscribers never see a refused close.
                RaiseClosingEvent(e);
        }

        /// <summary>
        /// A means to raise the OnClosing event, in the base class the event is protected.
        /// </summary>
        /// <param name="e"></param>
        protected void RaiseClosingEvent(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            if(DataContext is IWindowVM)
            {
                // A window shown modelessly has a null DialogResult, which is reported as false.
                bool dr = DialogResult ?? false;
                (DataContext as IWindowVM).OnWindowClosed(dr);
            }
            base.OnClosed(e);
        }

        /// <summary> Event handler for the Window's Loaded event </summary>
        /// <param name="sender">N/A</param>
        /// <param name="e">N/A</param>
        protected void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OnLoaded();
        }

        /// <summary>
        /// Actions for the Window's Loaded event
        /// The WindowVM to receive notification the window is open and has loaded
        /// </summary>
        protected virtual void OnLoaded()
        {
            if (DataContext is IWindowVM)
            {
                (DataContext as IWindowVM).OnWindowLoaded();
            }
        }

        /// <summary>
        /// The XAML defined button click for OK, returns control to <see cref="OkClicked()"/>
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="e">unnused</param>
        protected void OnOkButton_Click(object sender, RoutedEventArgs e)
        {
            OkClicked();
        }

        /// <summary>
        /// A common method for the Ok click event and the OK command that the view models can call.
        /// Ok processing defaults to checking DialogResult and closing the dialog if true.
        /// Overriden in decendants to implement the processing.
        /// Return DialogResult true to close the window
        /// </summary>
        protected virtual void OkClicked()
        {
            if (DataContext is IConfirmOnExitVM)
            {
                IConfirmOnExitVM vm = DataContext as IConfirmOnExitVM;
                if (!vm.ConfirmOnOK())
                {
                    return;
                }
            }
            // Setting DialogResult on a window shown with ShowDialog closes it already; on a
            // modeless window it throws.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The XAML defined button click for Cancel, returns control to <see cref="CancelClicked()"/>
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="e">unused</param>
        protected void OnCancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelClicked();
        }

        /// <summary>
        /// The XAML defined button click for Hide
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnHideButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Common method called from the XAML Cancel button click event and the command defined for the view models to use.
        /// Cancel processing defaults to checking DialogResult and closing the window with DialogResult set to false.
        /// Overriden in decendants to implement the processing.
        ///  Return DialogResult true to close the window
        /// </summary>
        protected virtual void CancelClicked()
        {
            if (DataContext is IConfirmOnExitVM)
            {
                IConfirmOnExitVM vm = DataContext as IConfirmOnExitVM;
                if (!vm.ConfirmOnCancel())
                {
                    return;
                }
            }
            _exitConfirmed = true;
            DialogResult = false;
            Close();
            _exitConfirmed = false;
        }

        protected void OnWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) { 

            if (DataContext is IModelessWindowVM)
            {
                bool flag = false;
                // Reported from the sender's Visibility rather than the event's new value; a
                // window counts as visible only when it is Visible.
                if (((UIElement)sender).Visibility == Visibility.Visible)
                {
                    flag = true;
                }
                (DataContext as IModelessWindowVM).OnWindowVisibilityChanged(flag);
            }
        }
        #endregion Protected Methods
    }
}
