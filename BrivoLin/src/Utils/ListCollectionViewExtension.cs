using System.Windows.Data;

namespace BrivoLin.Utils
{

  /// <summary>
  /// Extension methods for the ListCollectionView.
  /// </summary>
  public static class ListCollectionViewExtension
  {
    /// <summary>
    /// Performs a safe refresh of the ListCollectionView.
    /// </summary>
    /// <param name="listView">View to be refreshed.</param>
    public static void RefreshSafe(this ListCollectionView listView)
    {
      if (listView != null)
      {
        // The pending add and edit are committed before Refresh. The view does not allow Refresh
        // while a new item or an edit is still open.
        if (listView.IsAddingNew)
        {
          listView.CommitNew();
          listView.CommitNew();
        }
        if (listView.IsEditingItem)
        {
          listView.CommitEdit();
          listView.CommitEdit();
        }

        listView.Refresh();
      }
    }
  }
}
