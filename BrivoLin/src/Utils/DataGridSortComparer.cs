using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Custom comparer for the DataGrid, which compares the values of the given
  /// property using the given comparer and sort direction.
  /// </summary>
  public class DataGridSortComparer : IComparer
  {
    private IComparer comparer;
    private ListSortDirection sortDirection;
    private string propertyName;
    private PropertyInfo property;

    /// <summary>
    /// Constructor of the DataGridSortComparer.
    /// </summary>
    /// <param name="comparer">Comparer used for the property values.</param>
    /// <param name="sortDirection">Sort direction.</param>
    /// <param name="propertyName">Name of the compared property.</param>
    public DataGridSortComparer(IComparer comparer, ListSortDirection sortDirection, string propertyName)
    {
      this.comparer = comparer;
      this.sortDirection = sortDirection;
      this.propertyName = propertyName;
    }

    /// <summary>
    /// Compares the property values of the two objects.
    /// </summary>
    /// <param name="x">First object.</param>
    /// <param name="y">Second object.</param>
    /// <returns>Result of the comparison respecting the sort direction.</returns>
    public int Compare(object x, object y)
    {
      // Lazily initialize defining the PropertyInfo object
      // required to access the property value for each object
      PropertyInfo info;

      // The PropertyInfo is taken from the first compared object's runtime type and reused
      // afterwards. All items must expose the same property, and an unknown name leaves it null.
      if (property == null)
      {
        property = x.GetType().GetProperty(propertyName);
      }
      info = property;

      object valueX = info.GetValue(x);
      object valueY = info.GetValue(y);

      // Null property values are passed to the inner comparer unchanged.
      int returnValue = comparer.Compare(valueX, valueY);

      // Negating the result reverses the order. Example: an inner result of 1 becomes -1 for
      // Descending. int.MinValue stays negative after negation.
      if (sortDirection == ListSortDirection.Descending)
      {
        returnValue = -returnValue;
      }
      return returnValue;
    }
  }
}
