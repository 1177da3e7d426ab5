/*
 * Defines an attached property that ties a MouseEnterLeaveHandler tracker to the load lifetime of
 * the framework element it is set on. A hidden attached property keeps a detach action for the
 * element. When a new handler is set, that action first removes the Loaded and Unloaded
 * subscriptions and disposes the tracker left from the previous value.
 */
using BrivoLin.Views.Interfaces;
using System.Windows;

namespace BrivoLin.Views.Utils
{
    public class WindowExtenders
    {
        #region MouseEnterLeaveHandler property

        /// <summary>
        /// The registered name is the field name minus its Property suffix, MouseEnterLeaveHandler,
        /// which matches the Get and Set accessor names that XAML looks up.
        /// </summary>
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
            FrameworkElement element = d as FrameworkElement;
            IEnterLeaveHandler handler = e.NewValue as IEnterLeaveHandler;
            // Clearing the value to null, or setting it on something that is not a
            // FrameworkElement, returns before detaching, so any handlers and tracker from an
            // earlier value stay attached.
            if(element == null || handler == null)
            {
                return;
            }
            (element.GetValue(DetachProperty) as System.Action)?.Invoke();
            MouseEnterLeaveHandler enterLeaveHandler = null;
            // A new tracker is built on every Loaded and disposed on every Unloaded, so an element
            // that reloads is tracked again. Each value change replaces the previous pair of handlers.
            RoutedEventHandler loaded = (object sender, RoutedEventArgs args) => enterLeaveHandler = new MouseEnterLeaveHandler(element, handler);
            RoutedEventHandler unloaded = (object sender, RoutedEventArgs args) =>
            {
                enterLeaveHandler?.Dispose();
                enterLeaveHandler = null;
            };
            element.Loaded += loaded;
            element.Unloaded += unloaded;
            element.SetValue(DetachProperty, (System.Action)(() =>
            {
                element.Loaded -= loaded;
                element.Unloaded -= unloaded;
                enterLeaveHandler?.Dispose();
                enterLeaveHandler = null;
            }));
            // An element that is already loaded when the value is set has missed its Loaded event,
            // so the tracker is built here at once rather than waiting for the next load.
            if(element.IsLoaded)
            {
                enterLeaveHandler = new MouseEnterLeaveHandler(element, handler);
            }
        }

        #endregion MouseEnterLeaveHandler property
    }
}
