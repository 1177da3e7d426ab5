using System;
using System.Windows.Controls;
using System.Windows;

namespace BrivoLin.Utils
{
  /// <summary>
  /// This class allows us to select the template of the item based on the
  /// given delegate. That way, we are not so dependent on style templates.
  /// </summary>
  public class CommonTemplateSelector : DataTemplateSelector
  {
    /// <summary>
    /// This is a delegate, which allows us to change the style of the item
    /// depending on selection mechanism and model data (item).
    /// </summary>
    private Func<object, DependencyObject, DataTemplate> templateSelectionFunc;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="templateSelFunc">Delegate selecting the template.</param>
    public CommonTemplateSelector(Func<object, DependencyObject, DataTemplate> templateSelFunc)
    {
      // The delegate cannot be null!
      if (templateSelFunc == null)
      {
        // Checking the delegate here means SelectTemplate can invoke it without a null check on
        // every call.
        throw new ArgumentNullException("templateSelFunc");
      }
      // Keep the delegate.
      templateSelectionFunc = templateSelFunc;
    }

    /// <summary>
    /// Selects the template for the current item.
    /// </summary>
    /// <param name="item">Data item.</param>
    /// <param name="container">Container of the item.</param>
    /// <returns>Selected template.</returns>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      // Call the function to select the item template.
      return templateSelectionFunc.Invoke(item, container);
    }
  }
}
