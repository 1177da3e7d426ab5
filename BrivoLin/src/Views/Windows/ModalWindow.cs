using BrivoLin.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BrivoLin.Views.Windows
{
    /// <summary>
    /// Dialog window of a ModalDlgVM. A host element binds the attached property Dialog to the
    /// view model, e.g. windows:ModalWindow.Dialog="{Binding CreateDesignModelVM}"; setting the
    /// view model's IsOpen to true then shows the dialog modally over the host window, and
    /// setting it to false closes it. The content template comes from ContentSelectorFunc.
    /// </summary>
    public class ModalWindow : Window
    {
        public static readonly DependencyProperty DialogProperty =
            DependencyProperty.RegisterAttached("Dialog", typeof(ModalDlgVM), typeof(ModalWindow),
                new PropertyMetadata(null, OnDialogChanged));

        public ModalWindow(ModalDlgVM viewModel)
        {
            DataContext = viewModel;
            Content = viewModel;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ContentTemplate = ContentSelectorFunc?.Invoke(this);

            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ModalDlgVM.IsOpen) && !viewModel.IsOpen && IsVisible)
                    Close();
            };
            Closed += (s, e) => viewModel.IsOpen = false;
        }

        /// <summary>
        /// Called with the dialog window, whose DataContext is the ModalDlgVM; returns the template
        /// of its content.
        /// </summary>
        public static Func<ContentControl, DataTemplate> ContentSelectorFunc { get; set; }

        public static void SetDialog(DependencyObject element, ModalDlgVM value)
        {
            element.SetValue(DialogProperty, value);
        }

        public static ModalDlgVM GetDialog(DependencyObject element)
        {
            return (ModalDlgVM)element.GetValue(DialogProperty);
        }

        private static void OnDialogChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ModalDlgVM viewModel = e.NewValue as ModalDlgVM;
            if (viewModel == null)
            {
                return;
            }
            viewModel.PropertyChanged += (s, args) =>
            {
                // A view model replaced on the host no longer opens a dialog there.
                if (args.PropertyName == nameof(ModalDlgVM.IsOpen) && viewModel.IsOpen
                    && GetDialog(d) == viewModel)
                {
                    new ModalWindow(viewModel) { Owner = Window.GetWindow(d) }.ShowDialog();
                }
            };
        }
    }
}
