using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace BrivoLin.Utils
{
  /// <summary>
  /// Implements useful extenders for the ExpanderView.
  /// </summary>
  public class ExpanderExtenders
  {
    /// <summary>
    /// Attached property which stretches the header of the Expander horizontally.
    /// </summary>
    public static readonly DependencyProperty StretchHeaderProperty =
      DependencyProperty.RegisterAttached("StretchHeader", typeof(bool), typeof(ExpanderExtenders),
                                          new PropertyMetadata(false, OnStretchHeaderChanged));

    /// <summary>
    /// Sets the StretchHeaderProperty on the element object.
    /// </summary>
    /// <param name="element">Element the value is set to.</param>
    /// <param name="value">Value to be set.</param>
    public static void SetStretchHeader(DependencyObject element, bool value)
    {
      element.SetValue(StretchHeaderProperty, value);
    }

    /// <summary>
    /// Gets the value of StretchHeaderProperty property.
    /// </summary>
    /// <param name="element">Element the value is read from.</param>
    /// <returns>Value of the property.</returns>
    public static bool GetStretchHeader(DependencyObject element)
    {
      return (bool)element.GetValue(StretchHeaderProperty);
    }

    /// <summary>
    /// Called when the StretchHeader property value is changed.
    /// </summary>
    /// <param name="d">Element the property is attached to.</param>
    /// <param name="e">Change arguments.</param>
    private static void OnStretchHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Only Expander is handled, because the header presenter is searched inside it.
      Expander element = d as Expander;
      if (element == null)
      {
        return;
      }

      // The header can only be changed after the template is applied, so the work waits for
      // Loaded.
      if ((bool)e.NewValue)
      {
        // This runs on every Loaded, including each reload. Setting the value to false later
        // neither removes the handler nor restores the alignment.
        element.Loaded += new RoutedEventHandler((sender, args) =>
        {
          // Only the first ContentPresenter that the search returns is stretched. That is assumed
          // to be the header presenter.
          ContentPresenter header = StaticDialogUtils.FindVisualChild<ContentPresenter>(sender as Expander);
          if (header != null)
          {
            header.HorizontalAlignment = HorizontalAlignment.Stretch;
          }
        });
      }
    }
  }
}
