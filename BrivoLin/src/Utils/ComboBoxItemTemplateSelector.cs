using System.Windows.Controls;
using System.Windows;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Selects different templates for the selected item and the drop down items of a ComboBox.
  /// </summary>
  public class ComboBoxItemTemplateSelector : DataTemplateSelector
  {
    /// <summary>
    /// Template used for the selected item.
    /// </summary>
    public DataTemplate SelectedTemplate
    { get; set; }

    /// <summary>
    /// Template used for the items in the drop down.
    /// </summary>
    public DataTemplate DropDownTemplate
    { get; set; }

    /// <summary>
    /// Selects the template depending on whether the container lies inside a ComboBoxItem.
    /// </summary>
    /// <param name="item">Data item.</param>
    /// <param name="container">Container of the item.</param>
    /// <returns>Selected template.</returns>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      // Items shown in the drop-down are hosted in a ComboBoxItem. The selection box has no such
      // ancestor, so it gets SelectedTemplate.
      ComboBoxItem comboBoxItem = StaticDialogUtils.FindVisualParent<ComboBoxItem>(container);
      if (comboBoxItem == null)
      {
        return SelectedTemplate;
      }

      return DropDownTemplate;
    }
  }
}
