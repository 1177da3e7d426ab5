/*
 * Attached properties that let XAML bind a DataGrid's or a GridView's columns to view-model
 * collections; assigning a collection runs a change callback that builds or edits the columns. The
 * DataGrid variant mirrors a live collection of ready-made columns and follows its later edits
 * through CollectionChanged. The GridView variants turn each definition object into a column whose
 * header is the definition itself and whose cell template comes from DataGridDataTemplates.
 * ColumnDefs rebuilds every column, while the three space variants edit columns already declared
 * on the GridView and keep a fixed set of them. Apart from BindableColumns, only assigning a new
 * collection has an effect; adding to an already assigned collection changes nothing on screen.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORLENIX.RevitConnector.UI.ViewModels;
using TORLENIX.RevitConnector.UI.Views;

namespace TORLENIX.RevitConnector.UI.Utility;

/// <summary>
/// All members are static, so the only state is the attached values stored on each target control.
/// </summary>
public class DataGridColumnsBehavior
{
    /// <summary>
    /// Has a null default; the callback runs whenever a binding assigns a different collection
    /// instance.
    /// </summary>
    public static readonly DependencyProperty BindableColumnsProperty =
        DependencyProperty.RegisterAttached("BindableColumns",
        typeof(ObservableCollection<DataGridColumn>), typeof(DataGridColumnsBehavior),
        new UIPropertyMetadata(null, BindableColumnsPropertyChanged));

    /// <summary>
    /// Only has an effect on a GridView; any other target is ignored by the callback.
    /// </summary>
    public static readonly DependencyProperty ColumnDefsProperty =
    DependencyProperty.RegisterAttached("ColumnDefs",
    typeof(ObservableCollection<GridColumnVM>), typeof(DataGridColumnsBehavior),
    new UIPropertyMetadata(null, ColumnDefsPropertyChanged));

    /// <summary>
    /// ColumnDefsSpaceNote, ColumnDefsSpace and ColumnDefsError all take SpaceGridColumnVM items
    /// and differ only in how many existing GridView columns they keep or add.
    /// </summary>
    public static readonly DependencyProperty ColumnDefsSpaceNoteProperty =
        DependencyProperty.RegisterAttached("ColumnDefsSpaceNote",
            typeof(ObservableCollection<SpaceGridColumnVM>), typeof(DataGridColumnsBehavior),
            new UIPropertyMetadata(null, ColumnDefsSpaceNotePropertyChanged));

    public static readonly DependencyProperty ColumnDefsSpaceProperty =
    DependencyProperty.RegisterAttached("ColumnDefsSpace",
    typeof(ObservableCollection<SpaceGridColumnVM>), typeof(DataGridColumnsBehavior),
    new UIPropertyMetadata(null, ColumnDefsSpacePropertyChanged));

    private static readonly DependencyProperty ColumnsHandlerProperty =
        DependencyProperty.RegisterAttached("ColumnsHandler",
        typeof(NotifyCollectionChangedEventHandler), typeof(DataGridColumnsBehavior));

    private static readonly DependencyProperty RemovedColumnProperty =
        DependencyProperty.RegisterAttached("RemovedColumn",
        typeof(GridViewColumn), typeof(DataGridColumnsBehavior));

    public static readonly DependencyProperty ColumnDefsErrorProperty =
    DependencyProperty.RegisterAttached("ColumnDefsError",
    typeof(ObservableCollection<SpaceGridColumnVM>), typeof(DataGridColumnsBehavior),
    new UIPropertyMetadata(null, ColumnDefsErrorPropertyChanged));

    public static void SetBindableColumns(DependencyObject element, ObservableCollection<DataGridColumn> value)
    {
        // XAML calls this accessor pair; the value is stored as given and all column work happens
        // in the change callback.
        element.SetValue(BindableColumnsProperty, value);
    }

    public static void SetColumnDefs(DependencyObject obj, ObservableCollection<GridColumnVM> value)
    {
        obj.SetValue(ColumnDefsProperty, value);
    }

    public static void SetColumnDefsSpace(DependencyObject obj, ObservableCollection<SpaceGridColumnVM> value)
    {
        obj.SetValue(ColumnDefsSpaceProperty, value);
    }

    public static void SetColumnDefsSpaceNote(DependencyObject obj, ObservableCollection<SpaceGridColumnVM> value)
    {
        obj.SetValue(ColumnDefsSpaceNoteProperty, value);
    }

    public static void SetColumnDefsError(DependencyObject obj, ObservableCollection<SpaceGridColumnVM> value)
    {
        obj.SetValue(ColumnDefsErrorProperty, value);
    }

    public static ObservableCollection<DataGridColumn> GetBindableColumns(DependencyObject element)
    {
        return (ObservableCollection<DataGridColumn>)element.GetValue(BindableColumnsProperty);
    }

    public static ObservableCollection<GridColumnVM> GetColumnDefs(DependencyObject obj)
    {
        return (ObservableCollection<GridColumnVM>)obj.GetValue(ColumnDefsProperty);
    }

    public static ObservableCollection<SpaceGridColumnVM> GetColumnDefsSpace(DependencyObject obj)
    {
        return (ObservableCollection<SpaceGridColumnVM>)obj.GetValue(ColumnDefsSpaceProperty);
    }

    public static ObservableCollection<SpaceGridColumnVM> GetColumnDefsSpaceNote(DependencyObject obj)
    {
        return (ObservableCollection<SpaceGridColumnVM>)obj.GetValue(ColumnDefsSpaceNoteProperty);
    }

    public static ObservableCollection<SpaceGridColumnVM> GetColumnDefsError(DependencyObject obj)
    {
        return (ObservableCollection<SpaceGridColumnVM>)obj.GetValue(ColumnDefsErrorProperty);
    }

    #region BindableColumns

    /// <summary>
    /// Copies the collection's columns into the grid and then keeps the grid in step by replaying
    /// each collection change onto DataGrid.Columns.
    /// </summary>
    static void BindableColumnsPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        if (source is not DataGrid dataGrid)
        {
            return;
        }

        // The as cast yields null for any other type, so a wrong type behaves like clearing the
        // property.
        ObservableCollection<DataGridColumn> bindableColumns = e.NewValue as ObservableCollection<DataGridColumn>;
        // Clearing comes before the null check so that unsetting the property leaves the grid with
        // no columns.
        dataGrid.Columns.Clear();
        if (e.OldValue is ObservableCollection<DataGridColumn> oldColumns && dataGrid.GetValue(ColumnsHandlerProperty) is NotifyCollectionChangedEventHandler oldHandler)
        {
            oldColumns.CollectionChanged -= oldHandler;
        }
        if (bindableColumns == null)
        {
            return;
        }

        foreach (DataGridColumn column in bindableColumns)
        {
            dataGrid.Columns.Add(column);
        }
        // The handler captures this grid, so later edits to the same collection reach it without
        // another property change.
        NotifyCollectionChangedEventHandler handler = (sender, e) =>
        {
            NotifyCollectionChangedEventArgs eventArgs = e;
            // On Reset the grid is emptied and refilled only if the event carries NewItems;
            // otherwise it stays empty.
            if (eventArgs.Action == NotifyCollectionChangedAction.Reset)
            {
                dataGrid.Columns.Clear();

                if (eventArgs.NewItems != null)
                {
                    foreach (DataGridColumn column in eventArgs.NewItems)
                    {
                        dataGrid.Columns.Add(column);
                    }
                }
            }
            else if (eventArgs.Action == NotifyCollectionChangedAction.Add)
            {
                if (eventArgs.NewItems != null)
                {
                    foreach (DataGridColumn column in eventArgs.NewItems)
                    {
                        dataGrid.Columns.Add(column);
                    }
                }
            }
            else if (eventArgs.Action == NotifyCollectionChangedAction.Move)
            {
                // Uses the collection's indexes directly, so it relies on the grid's columns being
                // in the same order as the collection.
                dataGrid.Columns.Move(eventArgs.OldStartingIndex, eventArgs.NewStartingIndex);
            }
            else if (eventArgs.Action == NotifyCollectionChangedAction.Remove)
            {
                if (eventArgs.OldItems != null)
                {
                    // Columns are removed by instance, not by index, so the grid's order does not
                    // matter here.
                    foreach (DataGridColumn column in eventArgs.OldItems)
                    {
                        dataGrid.Columns.Remove(column);
                    }
                }
            }
            else if (eventArgs.Action == NotifyCollectionChangedAction.Replace)
            {
                if (eventArgs.NewItems != null)
                {
                    // Only the first new item is placed; for a Replace at index 2, grid column 2
                    // is swapped for that item.
                    dataGrid.Columns[eventArgs.NewStartingIndex] = eventArgs.NewItems[0] as DataGridColumn;
                }
            }
        };
        bindableColumns.CollectionChanged += handler;
        dataGrid.SetValue(ColumnsHandlerProperty, handler);
    }
    #endregion

    #region ColumnDefs
    /// <summary>
    /// Rebuilds the GridView from scratch, one column per definition, each with its own header
    /// style.
    /// </summary>
    private static void ColumnDefsPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {

        if (source is not GridView gridView)
        {
            return;
        }

        // A null or other value leaves the current columns as they are; only a new collection
        // clears and rebuilds them.
        if (e.NewValue is ObservableCollection<GridColumnVM> colDefs)
        {
            gridView.Columns.Clear();

            foreach (GridColumnVM colDef in colDefs)
            {
                // A separate style is made per column; stretching the header content lets the
                // header template, fed the definition as Header, fill the full column width.
                Style headerStyle = new Style(typeof(GridViewColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

                // Image columns use only Source1; the colour fields and second source are not
                // passed.
                if (colDef.UseImageTemplate)
                {
                    // Plugin image column view template
                    gridView.Columns.Add(new GridViewColumn
                    {
                        Header = colDef,
                        CellTemplate = DataGridDataTemplates.CreateImageTemplate(colDef.Source1),
                        HeaderContainerStyle = headerStyle
                    });
                }
                else
                {
                    // Plugin grid view template
                    gridView.Columns.Add(new GridViewColumn
                    {
                        Header = colDef,
                        CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(
                            colDef.Source1,
                            colDef.CellColor1,
                            colDef.Source2,
                            colDef.CellColor2,
                            "Red"),
                        HeaderContainerStyle = headerStyle
                    });
                }
            }
        }
    }
    #endregion

    #region ColumnDefsSpace
    /// <summary>
    /// Works on a GridView declared with fixed columns: the first three lead and the last trails,
    /// and definitions fill them while the last definition always goes to the trailing column.
    /// </summary>
    private static void ColumnDefsSpaceNotePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        if (source is not GridView gridView)
        {
            return; // Exit if the source is not a GridView
        }

        if (e.NewValue is not ObservableCollection<SpaceGridColumnVM> colDefs)
        {
            return; // Exit if the new value is not an ObservableCollection of SpaceGridColumnVM
        }

        // Remove all columns beyond the first four
        while (gridView.Columns.Count > 4)
        {
            // Removing at index 3 repeatedly keeps columns 0 to 2 and the last one; six columns A
            // to F become A, B, C, F.
            gridView.Columns.RemoveAt(3);
        }

        // Exit if the number of column definitions is less than three
        if (colDefs.Count < 3)
        {
            // With fewer than three definitions the trimmed columns keep their previous headers
            // and templates.
            return;
        }

        // A grid left with three columns by an earlier call regains its third leading column
        if (gridView.Columns.Count == 3)
        {
            gridView.Columns.Insert(2, (GridViewColumn)gridView.GetValue(RemovedColumnProperty));
        }

        // Remove an additional column if there are exactly three column definitions
        if (colDefs.Count == 3)
        {
            // With exactly three definitions the third column is dropped, leaving two leading
            // columns plus the trailing one.
            gridView.SetValue(RemovedColumnProperty, gridView.Columns[2]);
            gridView.Columns.RemoveAt(2);
        }

        // Update the first three columns in the gridView with corresponding column definitions
        for (int i = 0; i < 3 && i < colDefs.Count - 1 && i < gridView.Columns.Count; i++)
        {
            // The Count - 1 bound holds back the last definition for the trailing column; three
            // definitions update columns 0 and 1, four or more update columns 0 to 2.
            SpaceGridColumnVM colDef = colDefs[i];

            Style headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            gridView.Columns[i].Header = colDef;
            gridView.Columns[i].CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(
                colDef.Source1,
                colDef.CellColor1,
                colDef.Source2,
                colDef.CellColor2,
                col2foreGroundColor: "black");
            gridView.Columns[i].HeaderContainerStyle = headerStyle;
        }

        // Add new columns for column definitions beyond the first three to the gridView
        for (int i = 3; i < colDefs.Count - 1 && gridView.Columns.Count >= 3; i++)
        {
            // Middle definitions, from index 3 up to the second-to-last, become new columns placed
            // just before the trailing column.
            SpaceGridColumnVM colDef = colDefs[i];
            Style headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            // Inserting at Count - 1 keeps the trailing column last; with five definitions and
            // columns A, B, C, F, definition 3 lands as A, B, C, D, F.
            gridView.Columns.Insert(gridView.Columns.Count - 1, new GridViewColumn
            {
                Header = colDef,
                CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(colDef.Source1, colDef.CellColor1, colDef.Source2, colDef.CellColor2, "black"),
                HeaderContainerStyle = headerStyle,
                HeaderTemplate = gridView.Columns[2].HeaderTemplate // Reuse header template from the third column
            });
        }

        // Update the last column in the gridView with the last column definition
        if (colDefs.Count > 2 && gridView.Columns.Count > 2)
        {
            // After the inserts the trailing column sits at the same index as the last definition;
            // five definitions give index 4, three give index 2.
            int lastIndex = colDefs.Count - 1;
            SpaceGridColumnVM lastColDef = colDefs[lastIndex];
            Style headerStyle = new Style(typeof(GridViewColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            // Assumes the column count now equals the definition count, which the trimming and
            // inserts above produce when the GridView started with at least four columns.
            gridView.Columns[lastIndex].Header = lastColDef;
            gridView.Columns[lastIndex].CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(
                lastColDef.Source1,
                lastColDef.CellColor1,
                lastColDef.Source2,
                lastColDef.CellColor2,
                "black");
            gridView.Columns[lastIndex].HeaderContainerStyle = headerStyle;
        }
    }
    /// <summary>
    /// Keeps the first three declared columns, gives them the first three definitions, and appends
    /// one column per further definition at the end.
    /// </summary>
    private static void ColumnDefsSpacePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        if (source is not GridView gridView)
        {
            return;
        }

        if (e.NewValue is ObservableCollection<SpaceGridColumnVM> colDefs)
        {
            // Remove all columns beyond the first three from the gridView
            while (gridView.Columns.Count > 3)
            {
                // Removing at index 3 until three remain discards every column added by an earlier
                // call.
                gridView.Columns.RemoveAt(3);
            }

            // Update the first three columns in the gridView with corresponding column definitions
            for (int i = 0; i < 3 && i < colDefs.Count && i < gridView.Columns.Count; i++)
            {
                // With fewer than three definitions, the remaining leading columns keep their
                // earlier header and template.
                SpaceGridColumnVM colDef = colDefs[i];

                Style headerStyle = new Style(typeof(GridViewColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

                gridView.Columns[i].Header = colDef;
                gridView.Columns[i].CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(
                    colDef.Source1,
                    colDef.CellColor1,
                    colDef.Source2,
                    colDef.CellColor2,
                    "black");
                // Each column gets a fresh stretching header style, the same as the other column
                // builders here.
                gridView.Columns[i].HeaderContainerStyle = headerStyle;
            }

            // Add new columns for column definitions beyond the first three to the gridView
            for (int i = 3; i < colDefs.Count && gridView.Columns.Count >= 3; i++)
            {
                // Definition 3 onward become new columns at the end; five definitions give three
                // updated columns plus two appended.
                SpaceGridColumnVM colDef = colDefs[i];
                Style headerStyle = new Style(typeof(GridViewColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

                gridView.Columns.Add(new GridViewColumn
                {
                    Header = colDef,
                    CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(colDef.Source1, colDef.CellColor1, colDef.Source2, colDef.CellColor2, "black"),
                    HeaderContainerStyle = headerStyle,
                    HeaderTemplate = gridView.Columns[2].HeaderTemplate // Reuse header template from the third column
                });
            }
        }
    }

    /// <summary>
    /// Only relabels existing columns in place; it never adds or removes columns.
    /// </summary>
    private static void ColumnDefsErrorPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        if (source is not GridView gridView)
        {
            return;
        }

        if (e.NewValue is ObservableCollection<SpaceGridColumnVM> colDefs)
        {
            // Update the existing columns in the gridView with corresponding column definitions
            for (int i = 0; i < colDefs.Count && i < gridView.Columns.Count; i++)
            {
                // The loop stops at the shorter side: five definitions on three columns update
                // three and ignore two, while two definitions leave the third column unchanged.
                SpaceGridColumnVM colDef = colDefs[i];

                Style headerStyle = new Style(typeof(GridViewColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

                gridView.Columns[i].Header = colDef;
                gridView.Columns[i].CellTemplate = DataGridDataTemplates.CreateGridCellTemplate(
                    colDef.Source1,
                    colDef.CellColor1,
                    colDef.Source2,
                    colDef.CellColor2,
                    "black");
                // The stretching header style is set last, after the header and template, just as
                // in the other builders.
                gridView.Columns[i].HeaderContainerStyle = headerStyle;
            }
        }
    }
    #endregion

}
