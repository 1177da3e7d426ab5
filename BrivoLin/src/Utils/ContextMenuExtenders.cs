using System.Windows;
using System.Windows.Controls;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Implements useful extenders for the ContextMenu.
  /// </summary>
  public static class ContextMenuExtenders
  {
    /// <summary>
    /// Attached property used to supress the context menu.
    /// If the value is TRUE the context menu will not be shown!
    /// </summary>
    public static readonly DependencyProperty SuppressContextMenuProperty =
      DependencyProperty.RegisterAttached("SuppressContextMenu", typeof(bool), typeof(ContextMenuExtenders),
                                          new PropertyMetadata(false, OnSuppressChanged));

    /// <summary>
    /// Sets the SuppressContextMenuProperty value on the element object.
    /// </summary>
    /// <param name="element">Element the value is set to.</param>
    /// <param name="value">Value to be set.</param>
    public static void SetSuppressContextMenu(DependencyObject element, bool value)
    {
      element.SetValue(SuppressContextMenuProperty, value);
    }

    /// <summary>
    /// Gets the value of SuppressContextMenuProperty property.
    /// </summary>
    /// <param name="element">Element the value is read from.</param>
    /// <returns>Value of the property.</returns>
    public static bool GetSuppressContextMenu(DependencyObject element)
    {
      return (bool)element.GetValue(SuppressContextMenuProperty);
    }


    /// <summary>
    /// Called when the SuppressContextMenu property value is changed.
    /// </summary>
    /// <param name="d">Element the property is attached to.</param>
    /// <param name="e">Change arguments.</param>
    private static void OnSuppressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Get the element. If the element cannot be casted onto FrameworkElement simply return.
      FrameworkElement element = d as FrameworkElement;
      // Non-FrameworkElement objects accept the value but it has no effect.
      if (element == null)
      {
        return;
      }

      // Register or unregister the callback from element's context menu opening event.
      if ((bool)e.NewValue)
      {
        // Setting true twice subscribes twice. A single false then leaves one handler attached, so
        // the menu stays suppressed.
        element.ContextMenuOpening += OnContextMenuOpening;
      }
      else
      {
        element.ContextMenuOpening -= OnContextMenuOpening;
      }
    }

    private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // Marking the event handled stops WPF from opening the context menu.
      e.Handled = true;
    }
  }
}
