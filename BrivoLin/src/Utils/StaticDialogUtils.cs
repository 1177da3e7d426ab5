using System.Windows;
using System.Windows.Media;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Visual tree searches.
  /// </summary>
  public static class StaticDialogUtils
  {
    /// <summary>
    /// Nearest ancestor of type T, or null.
    /// </summary>
    public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
      DependencyObject parent = child == null ? null : VisualTreeHelper.GetParent(child);
      while (parent != null && !(parent is T))
      {
        parent = VisualTreeHelper.GetParent(parent);
      }
      return parent as T;
    }

    /// <summary>
    /// First descendant of type T, searched depth-first, or null.
    /// </summary>
    public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
      if (parent == null)
      {
        return null;
      }
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);
        T found = child as T ?? FindVisualChild<T>(child);
        if (found != null)
        {
          return found;
        }
      }
      return null;
    }
  }
}
