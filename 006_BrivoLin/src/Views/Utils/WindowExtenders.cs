using BrivoLin.Views.Interfaces;
using System.Windows;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Attached property for XAML that links an element to an enter and leave handler.
    /// </summary>
    public class WindowExtenders
    {
        #region MouseEnterLeaveHandler property

        public static readonly DependencyProperty MouseEnterLeaveHandlerProperty =
        DependencyProperty.RegisterAttached(
            nameof(MouseEnterLeaveHandlerProperty).Replace("Property", ""),
            typeof(IEnterLeaveHandler),
            typeof(WindowExtenders),
            new PropertyMetadata(null, OnMouseEnterLeaveHandlerChanged));

        public static void SetMouseEnterLeaveHandler(DependencyObject element, IEnterLeaveHandler value)
        {
            element.SetValue(MouseEnterLeaveHandlerProperty, value);
        }

        public static IEnterLeaveHandler GetMouseEnterLeaveHandler(DependencyObject element)
        {
            return (IEnterLeaveHandler)element.GetValue(MouseEnterLeaveHandlerProperty);
        }

        private static void OnMouseEnterLeaveHandlerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement fwe = d as FrameworkElement;
            IEnterLeaveHandler handler = e.NewValue as IEnterLeaveHandler;
            // Clearing the value or setting one on a non-element does nothing, and earlier
            // handlers stay attached.
            if(fwe == null || handler == null)
            {
                return;
            }
            MouseEnterLeaveHandler elh = null;
            // A new tracker is built on every Loaded and disposed on every Unloaded, so an element
            // that reloads is tracked again. Each value change adds another pair of handlers.
            fwe.Loaded += (object sender, RoutedEventArgs args) => elh = new MouseEnterLeaveHandler(fwe, handler);
            fwe.Unloaded += (object sender, RoutedEventArgs args) =>
            {
                elh?.Dispose();
                elh = null;
            };
        }

        #endregion MouseEnterLeaveHandler property
    }
}
