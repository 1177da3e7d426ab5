/*
 * Owns the root items of a tree, the single selected item and the filter text, and offers commands
 * that expand, collapse, check or uncheck every node. Items call back into it:
 * TreeItemVM.IsSelected writes SelectedItem, ApplyFilter reads AllowParentNodesFiltering, and
 * check changes read NotifyCheckedNodeChanges. Setting FilterCondition refilters every root.
 * RefreshAll reruns item refreshes and view filters and keeps the previous selection wherever it
 * survives.
 */
using BrivoLin.ViewModels.Interfaces;
using BrivoLin.Utils;
using BrivoLin.ViewModels.Utils;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Data;

namespace BrivoLin.ViewModels
{
    public class TreeVM : VMBase, IFilterableVM<string>
    {
        /// <summary>
        /// When filtering items, parent nodes will be filtered too.
        /// </summary>
        public bool AllowParentNodesFiltering { get; set; } = true;


        /// <summary>
        /// Default constructor.
        /// </summary>
        public TreeVM() : base()
        {
            // Items starts as an empty list. ItemsView is not assigned here, and RefreshAll uses
            // it only when it is non-null.
            SetPropertyValue(() => Items, new List<TreeItemVM>());

            // Each command ignores its parameter and acts on the root Items.
            ExpandAllCmd = new RelayCommand(param => ExpandAllCmdExecute(param));
            CollapseAllCmd = new RelayCommand(param => CollapseAllCmdExecute(param));
            CheckAllCmd = new RelayCommand(param => CheckAllCmdExecute(param));
            UnCheckAllCmd = new RelayCommand(param => UncheckAllCmdExecute(param));

            // Off by default, so items skip the checked-leaf recount and never raise
            // CheckedNodeCountChanged.
            NotifyCheckedNodeChanges = false;
        }

        public TreeVM(bool notifyCheckedChanges) : this()
        {
            NotifyCheckedNodeChanges = notifyCheckedChanges;
        }


        // Event used to notify when selection changes.
        public event EventHandler<TreeItemVMEventArgs> ItemSelected;

        /// <summary>
        /// Fixed at construction and read by TreeItemVM on every check change to decide whether to
        /// recount checked leaves from the root.
        /// </summary>
        public bool NotifyCheckedNodeChanges
        {
            get;
            private set;
        }

        /// <summary>
        /// It gets the context menu identificator. By default there is not one (-1).
        /// </summary>
        public virtual int ContextMenuId
        {
            get
            {
                return -1; // No menu assigned.
            }
        }


        /// <summary>
        /// It gets the items set.
        /// </summary>
        public List<TreeItemVM> Items
        {
            get
            {
                return PropertyValue(() => Items);
            }
            set
            {
                SetPropertyValue(() => Items, value);
            }
        }

        /// <summary>
        /// It gets the item view used for filtering purpose.
        /// </summary>
        public ListCollectionView ItemsView
        {
            get
            {
                return PropertyValue(() => ItemsView);
            }
            set
            {
                SetPropertyValue(() => ItemsView, value);
            }
        }

        /// <summary>
        /// It provides a way to notify the selected item.
        /// </summary>
        public virtual TreeItemVM SelectedItem
        {
            get
            {
                return PropertyValue(() => SelectedItem);
            }
            set
            {
                // ItemSelected is raised on every set, null and repeated values included;
                // TreeItemVM.IsSelected writes here when an item is selected, or deselected while
                // it is the current selection.
                SetPropertyValue(() => SelectedItem, value);

                if (ItemSelected != null)
                {
                    ItemSelected(this, new TreeItemVMEventArgs(value));
                }
            }
        }

        /// <summary>
        /// It sets and gets the filter condition.
        /// </summary>
        public string FilterCondition
        {
            get
            {
                return PropertyValue(() => FilterCondition);
            }
            set
            {
                // Refilters every root with expansion on; an empty string makes every node visible
                // again.
                SetPropertyValue(() => FilterCondition, value);

                // Refresh model nodes applying filter condition.
                this.ApplyFilter(value,true);
            }
        }

        /// <summary>
        /// It gets the command to collapse all nodes.
        /// </summary>
        public RelayCommand CollapseAllCmd { get; set; }

        /// <summary>
        /// It gets the command to expand all nodes.
        /// </summary>
        public RelayCommand ExpandAllCmd { get; set; }

        /// <summary>
        /// It gets the command to check all nodes.
        /// </summary>
        public RelayCommand CheckAllCmd { get; set; }

        /// <summary>
        /// It gets the command to uncheck all nodes.
        /// </summary>
        public RelayCommand UnCheckAllCmd { get; set; }


        /// <summary>
        /// It implements the filter appying method for a treeview.
        /// </summary>
        /// <param name="filterStr">Filter string.</param>
        /// <param name="expandTree">If true, tree nodes are expanded when applying the filter.</param>
        public void ApplyFilter(string filterStr, bool expandTree = true)
        {
            // Each root filters its own subtree, and a root is hidden when nothing in it matches.
            foreach (TreeItemVM item in Items)
            {
                item.ApplyFilter(filterStr, expandTree);
            }
        }

        public void RefreshAll()
        {
            // Clearing the selection first also sets SelectedItem to null, so an item that no
            // longer passes a view filter stays unselected. Each level then reselects it only if
            // it still shows.
            TreeItemVM previouslySelectedItem = SelectedItem;

            if (previouslySelectedItem != null)
            {
                // Mark unselected before refreshing in order to unselect non existing items (e.g collapsed node).
                previouslySelectedItem.IsSelected = false;
            }

            if (Items != null)
            {
                foreach (var node in Items)
                {
                    node.RefreshAll(previouslySelectedItem);
                }
            }

            if (ItemsView != null)
            {
                // Refresh all.
                ItemsView.Refresh();

                // Restore selection if item exist.
                if (previouslySelectedItem != null &&
                    previouslySelectedItem.Parent == null &&
                    ItemsView.PassesFilter(previouslySelectedItem))
                {
                    // Root items are restored here because TreeItemVM.RefreshAll restores only
                    // direct children of each node.
                    previouslySelectedItem.IsSelected = true;
                }
            }

            // Forces selection event of all before were not unselected, but we need the user to do forced repaint.
            if (previouslySelectedItem != null &&
                previouslySelectedItem.IsSelected)
            {
                // Mark to unselected if final selected and previous where the same, but in order to benefit from a notify propertychange event.
                previouslySelectedItem.IsSelected = false;
                // Toggling off and on raises the owner's ItemSelected for null and then for the
                // item, which forces a repaint even though the selection did not change.
                previouslySelectedItem.IsSelected = true;
            }
        }

        #region [Methods]

        public TreeItemVM SearchItem<T>(Predicate<T> condition) where T : TreeItemVM
        {
            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            if (Items == null)
            {
                return null;
            }

            // Roots are searched in order, each depth-first, and the first match is returned; null
            // roots are skipped.
            foreach (TreeItemVM item in Items)
            {
                TreeItemVM found = item?.SearchItem(condition);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        #endregion //[Methods]

        // Expands all nodes.
        void ExpandAllCmdExecute(object dummy)
        {
            foreach (TreeItemVM item in Items)
            {
                // The list of leaves returned is not used.
                item.SetExpandStateAllItems(true);
            }
        }

        // Collapses all nodes.
        void CollapseAllCmdExecute(object dummy)
        {
            foreach (TreeItemVM item in Items)
            {
                item.SetExpandStateAllItems(false);
            }
        }

        // Checks all nodes.
        void CheckAllCmdExecute(object dummy)
        {
            foreach (TreeItemVM item in Items)
            {
                // Setting a root's IsChecked pushes the value to all its descendants; roots have
                // no parent, so nothing propagates upward.
                item.IsChecked = true;
            }
        }

        // Unchecks all nodes.
        void UncheckAllCmdExecute(object dummy)
        {
            foreach (TreeItemVM item in Items)
            {
                item.IsChecked = false;
            }
        }
    }
}
