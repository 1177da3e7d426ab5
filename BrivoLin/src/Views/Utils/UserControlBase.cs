using System.Windows;
using System.Windows.Controls;
using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.Views.Utils
{
    /// <summary> Is the base class for all controls, provides common functionality as required.
    /// When Loaded calls the control's view model to indicate it has loaded  </summary>
    public class UserControlBase : UserControl
    {
        /// <summary>
        /// CTOR. Sets up Loaded event handler
        /// </summary>
        public UserControlBase() : base()
        {
            // Hooked in the constructor so every derived control tells its view model when it
            // loads, with no XAML wiring needed.
            Loaded += Control_Loaded;
        }

        /// <summary>
        /// Calls OnLoaded
        /// </summary>
        /// <param name="sender">N/A</param>
        /// <param name="e">N/A</param>
        protected void Control_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded, so a control removed from and added back to the visual tree
            // notifies its view model again.
            OnLoaded();
        }

        /// <summary>
        /// Implements actions when the control has loaded.
        /// Calls the control VM's OnControlLoaded method.
        /// </summary>
        protected virtual void OnLoaded()
        {
            // To notify the VM that the control window has loaded.
            if (DataContext is IUserControlVM)
            {
                (DataContext as IUserControlVM).OnControlLoaded();
            }
        }
    }
}
