/*
 * Pairs a header text with one or two drop-down lists, each built from given SimpleItemVM items
 * and preselecting the one flagged IsSelected or else the first. An optional Id string travels
 * with the pair and is never null once either constructor has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using BrivoLin.ViewModels;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
  public class HeaderAndComboVM : VMBase
  {
    public string Id;

    #region Constructors

    /// <summary>
    /// Starts with empty headers, ids and list views, so bindings have collections before any items
    /// exist.
    /// </summary>
    public HeaderAndComboVM()
    {
      Header = String.Empty;
      Id = string.Empty;
      ItemList1 = new ListCollectionView(new List<SimpleItemVM>());
      ItemList2 = new ListCollectionView(new List<SimpleItemVM>());
    }

    /// <summary>
    /// header and itemList1 are required; itemList2 and id are optional. An empty first list, or a
    /// missing or empty second one, leaves that ItemList and its selection unset instead of
    /// creating an empty view, unlike the parameterless constructor.
    /// </summary>
    public HeaderAndComboVM(string header, List<SimpleItemVM> itemList1, List<SimpleItemVM> itemList2 = null, string id = null)
    {
      if (header == null)
        throw new ArgumentNullException("header");
      if (itemList1 == null)
        throw new ArgumentNullException("itemList1");

      Header = header;
      Id = id ?? String.Empty;

      if (itemList1.Count > 0)
      {
        ItemList1 = new ListCollectionView(itemList1);
        SelectedItem1 = itemList1.FirstOrDefault(x => x.IsSelected) ?? itemList1.First();
      }

      if (itemList2 != null && itemList2.Count > 0)
      {
        ItemList2 = new ListCollectionView(itemList2);
        SelectedItem2 = itemList2.FirstOrDefault(x => x.IsSelected) ?? itemList2.First();
      }
    }

    #endregion


    #region Properties

    public string Header
    {
      get => PropertyValue(() => Header);
      set => SetPropertyValue(() => Header, value);
    }

    public ListCollectionView ItemList1
    {
      get => PropertyValue(() => ItemList1);
      private set => SetPropertyValue(() => ItemList1, value);
    }

    public ListCollectionView ItemList2
    {
      get => PropertyValue(() => ItemList2);
      private set => SetPropertyValue(() => ItemList2, value);
    }

    public SimpleItemVM SelectedItem1
    {
      get => PropertyValue(() => SelectedItem1);
      set => SetPropertyValue(() => SelectedItem1, value);
    }

    public SimpleItemVM SelectedItem2
    {
      get => PropertyValue(() => SelectedItem2);
      set => SetPropertyValue(() => SelectedItem2, value);
    }

    #endregion
  }
}
