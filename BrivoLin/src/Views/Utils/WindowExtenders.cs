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

        private static readonly DependencyProperty DetachProperty =
        DependencyProperty.RegisterAttached(
            "Detach",
            typeof(System.Action),
            typeof(WindowExtenders),
            new PropertyMetadata(null));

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
            (fwe.GetValue(DetachProperty) as System.Action)?.Invoke();
            MouseEnterLeaveHandler elh = null;
            // A new tracker is built on every Loaded and disposed on every Unloaded, so an element
            // that reloads is tracked again. Each value change replaces the previous pair of handlers.
            RoutedEventHandler loaded = (object sender, RoutedEventArgs args) => elh = new MouseEnterLeaveHandler(fwe, handler);
            RoutedEventHandler unloaded = (object sender, RoutedEventArgs args) =>
            {
                elh?.Dispose();
                elh = null;
            };
            fwe.Loaded += loaded;
            fwe.Unloaded += unloaded;
            fwe.SetValue(DetachProperty, (System.Action)(() =>
            {
                fwe.Loaded -= loaded;
                fwe.Unloaded -= unloaded;
                elh?.Dispose();
                elh = null;
            }));
            if(fwe.IsLoaded)
            {
                elh = new MouseEnterLeaveHandler(fwe, handler);
            }
        }

        #endregion MouseEnterLeaveHandler property
    }
}
