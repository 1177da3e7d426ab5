/*
 * Models one node of a checkable, filterable tree shown in a WPF tree view. Each node keeps its
 * children in a List, a ListCollectionView over that list, a link to its parent and the TreeVM
 * that owns it. Selection is mirrored into the owner's SelectedItem, and check state flows down to
 * children and up through parents. Filtering walks the subtree and sets IsVisible and IsExpanded.
 * When the owner enables notifications, a leaf's check change recounts checked leaves from the
 * root and raises CheckedNodeCountChanged if the total moved.
 */
using BrivoLin.ViewModels.Interfaces;
using BrivoLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Data;

namespace BrivoLin.ViewModels
{
    public class TreeItemVM : VMBase, IComparable, IItemVM, ICloneable
    {
        /// <summary>
        /// Raised on the leaf whose check change altered the root's checked-leaf total, and only
        /// while OwnerTree.NotifyCheckedNodeChanges is true.
        /// </summary>
        public event EventHandler CheckedNodeCountChanged;

        /// <summary>
        /// Parent has no public setter, so constructors store it directly. The new item is not
        /// added to parent.Nodes; the caller must add it. Every node starts with an empty child
        /// list and view, visible, active, not highlighted, with a zero checked-leaf count.
        /// </summary>
        public TreeItemVM(TreeVM owner, TreeItemVM parent, string text1)
        {
            if (parent != null)
            {
                SetPropertyValue(nameof(Parent), parent);
            }

            SetNodes(new List<TreeItemVM>());

            OwnerTree = owner;

            Text1 = text1;
            Text2 = string.Empty;

            IsHighlighted = false;
            IsVisible = true;
            IsActive = true;
            CheckedLeafNodeCount = 0;
        }

        public TreeItemVM(TreeVM owner, TreeItemVM parent, string text1, string text2)
        {
            if (parent != null)
            {
                SetPropertyValue(nameof(Parent), parent);
            }

            SetNodes(new List<TreeItemVM>());

            OwnerTree = owner;

            Text1 = text1;
            // A null text2 becomes an empty string, so Text2 starts non-null here.
            Text2 = text2 ?? string.Empty;

            IsHighlighted = false;
            IsVisible = true;
            IsActive = true;
            CheckedLeafNodeCount = 0;
        }

        public TreeItemVM(TreeVM owner, TreeItemVM parent, string text1, long id)
        {
            if (parent != null)
            {
                SetPropertyValue(nameof(Parent), parent);
            }

            SetNodes(new List<TreeItemVM>());

            OwnerTree = owner;

            Text1 = text1;
            Text2 = string.Empty;

            Id = id;

            IsHighlighted = false;
            IsVisible = true;
            IsActive = true;
            CheckedLeafNodeCount = 0;
        }

        public TreeItemVM(TreeVM owner, TreeItemVM parent, string text1, object tag)
        {
            if (parent != null)
            {
                SetPropertyValue(nameof(Parent), parent);
            }

            SetNodes(new List<TreeItemVM>());

            OwnerTree = owner;

            Text1 = text1;
            Text2 = string.Empty;

            Tag = tag;

            IsHighlighted = false;
            IsVisible = true;
            IsActive = true;
            CheckedLeafNodeCount = 0;
        }

        public virtual int ContextMenuId
        {
            get
            {
                return -1;
            }
        }

        public virtual bool HasTooltip
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsActive
        {
            get
            {
                return PropertyValue<bool>(nameof(IsActive));
            }
            set
            {
                SetPropertyValue(nameof(IsActive), value);
            }
        }

        public List<TreeItemVM> Nodes
        {
            get
            {
                return PropertyValue<List<TreeItemVM>>(nameof(Nodes));
            }
        }

        /// <summary>
        /// Changes made straight to Nodes are not announced to this view, because a List raises no
        /// collection-change events; RefreshAll calls NodesView.Refresh to bring it up to date.
        /// </summary>
        public virtual ListCollectionView NodesView
        {
            get
            {
                return PropertyValue<ListCollectionView>(nameof(NodesView));
            }
        }

        public TreeItemVM Parent
        {
            get
            {
                return PropertyValue<TreeItemVM>(nameof(Parent));
            }
        }

        public long Id
        {
            get { return PropertyValue(() => Id); }
            set { SetPropertyValue(() => Id, value); }
        }

        public object Tag
        {
            get
            {
                return PropertyValue<object>(nameof(Tag));
            }
            set
            {
                SetPropertyValue(nameof(Tag), value);
            }
        }

        public virtual bool IsSelected
        {
            get
            {
                return PropertyValue<bool>(nameof(IsSelected));
            }
            set
            {
                // The value is stored before the owner is synced, so the IsSelected read below
                // sees the new value.
                SetPropertyValue(nameof (IsSelected), value);

                if (OwnerTree == null)
                {
                    return;
                }

                // Selecting makes this the owner's SelectedItem, which raises TreeVM.ItemSelected.
                // Deselecting clears the owner only while it still points at this item, so
                // unselecting a stale item does not wipe another item's selection.
                if (IsSelected)
                {
                    OwnerTree.SelectedItem = this;
                }
                else if (OwnerTree.SelectedItem != null &&
                    ReferenceEquals(OwnerTree.SelectedItem, this))
                {
                    OwnerTree.SelectedItem = null;
                }
            }
        }

        public virtual bool IsChecked
        {
            get
            {
                return PropertyValue<bool>(nameof(IsChecked));
            }
            set
            {
                SetIsChecked(value, true, true);
            }
        }

        public bool IsExpanded
        {
            get
            {
                return PropertyValue<bool>(nameof(IsExpanded));
            }
            set
            {
                bool isExpanded = PropertyValue<bool>(nameof(IsExpanded));

                if (isExpanded != value)
                {
                    SetPropertyValue(nameof(IsExpanded), value);
                    OnExpandChanged();
                }
            }
        }

        public bool IsHighlighted
        {
            get
            {
                return PropertyValue<bool>(nameof(IsHighlighted));
            }
            set
            {
                SetPropertyValue(nameof(IsHighlighted), value);
            }
        }

        public bool IsRootItem
        {
            get
            {
                return (Parent == null);
            }
        }

        public bool IsVisible
        {
            get
            {
                return PropertyValue<bool>(nameof(IsVisible));
            }
            set
            {
                SetPropertyValue(nameof(IsVisible), value);
            }
        }

        public virtual object Model
        {
            get;
            set;
        }

        public virtual string NotificationImagePath
        {
            get
            {
                return string.Empty;
            }
        }

        public TreeVM OwnerTree
        {
            get
            {
                return PropertyValue<TreeVM>(nameof(OwnerTree));
            }
            set
            {
                SetPropertyValue(nameof(OwnerTree), value);
            }
        }

        public string Text1
        {
            get
            {
                return PropertyValue<string>(nameof(Text1));
            }
            set
            {
                SetPropertyValue(nameof(Text1), value);
            }
        }

        public string Text2
        {
            get
            {
                return PropertyValue<string>(nameof(Text2));
            }
            set
            {
                SetPropertyValue(nameof(Text2), value);
            }
        }

        public string Text3
        {
            get
            {
                return PropertyValue<string>(nameof(Text3));
            }
            set
            {
                SetPropertyValue(nameof(Text3), value);
            }
        }

        public string Text4
        {
            get
            {
                return PropertyValue<string>(nameof(Text4));
            }
            set
            {
                SetPropertyValue(nameof(Text4), value);
            }
        }

        /// <summary>
        /// Cached count of checked leaves below this node, written by UpdateCheckedLeafNodesCount;
        /// a change to IsChecked alone does not update it.
        /// </summary>
        public int CheckedLeafNodeCount
        {
            get
            {
                return PropertyValue<int>(nameof(CheckedLeafNodeCount));
            }
            set
            {
                SetPropertyValue(nameof(CheckedLeafNodeCount), value);
            }
        }

        #region [Methods]

        // This recursive method:
        // - Sets the child nodes' IsVisible property to true.
        // - return the number of processed nodes
        int SetNodesVisibleRecursively()
        {
            // Makes every descendant visible and counts them. Example: two children, one of which
            // has three children of its own, gives 5.
            int processedTreeNodes = 0;

            foreach (var node in Nodes)
            {
                // Sets node to visible.
                node.IsVisible = true;
                // One more processed.
                ++processedTreeNodes;
                // Process child nodes
                processedTreeNodes += node.SetNodesVisibleRecursively();
            }

            return processedTreeNodes;
        }

        public virtual int ApplyFilter(string filterStr)
        {
            return ApplyFilter(filterStr, true);
        }

        /// <summary>
        /// It filters the current node instance using the 'filterStr'.
        /// </summary>
        /// <param name="filterStr">Filter string.</param>
        /// <param name="expandTree">Expanding node parameter.</param>
        /// <returns>Processed nodes.</returns>
        public virtual int ApplyFilter(string filterStr, bool expandTree)
        {
            // True when this node's own texts match; an empty filter matches every node.
            bool parentFiltered = ContainsFilterText(filterStr);
            int processedTreeNodes = 0;

            // With parent filtering on, a matching node shows its whole subtree without evaluating
            // the descendants, so their IsExpanded is left as it was. Otherwise each child filters
            // itself and the counts add up. OwnerTree must be set.
            if (OwnerTree.AllowParentNodesFiltering && parentFiltered)
            {
                // This node filters and those ones in the subtree.
                processedTreeNodes = SetNodesVisibleRecursively();
            }
            else if (Nodes != null)
            {
                // Filter child nodes.
                foreach (var node in Nodes)
                {
                    // Propagate applying filter.
                    processedTreeNodes += node.ApplyFilter(filterStr, expandTree);
                }
            }

            if (expandTree)
            {
                // Expands only while a filter is active and something below survived. An empty
                // filter collapses every node this call reaches.
                IsExpanded = (!string.IsNullOrEmpty(filterStr) && processedTreeNodes > 0);
            }

            // Sum for the current node.
            if (parentFiltered)
            {
                // The +1 comes after the expand decision, so a matching node with no visible
                // descendants stays collapsed but visible. Example: filter "door" on parent
                // "Levels" with children "Door A" and "Wall": the parent does not match, "Door A"
                // returns 1, "Wall" returns 0 and is hidden, so the parent gets 1, expands and
                // stays visible.
                ++processedTreeNodes;
            }

            IsVisible = (processedTreeNodes > 0);

            return processedTreeNodes;
        }

        public TreeItemVM SearchItem<T>(Predicate<T> condition) where T : TreeItemVM
        {
            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            // Preorder depth-first search that returns the first match. Every visited node must be
            // a T, or this cast throws InvalidCastException.
            if (condition((T)this))
            {
                return this;
            }

            if (Nodes?.Count > 0)
            {
                foreach (var node in Nodes)
                {
                    TreeItemVM found = node.SearchItem(condition);

                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        #endregion //[Methods]

        public virtual int CompareTo(object obj)
        {
            // Orders nodes by Text1 through a NaturalStringOrderComparer created on each call.
            // Anything that is not a TreeItemVM, null included, compares as equal.
            TreeItemVM item = obj as TreeItemVM;

            if (item == null)
            {
                return 0;
            }

            BrivoLin.Utils.NaturalStringOrderComparer comparer = new BrivoLin.Utils.NaturalStringOrderComparer();

            return comparer.Compare(Text1, item.Text1);
        }

        public void ExpandBranch()
        {
            // Expands this node and every ancestor up to the root. The stack never holds more than
            // one item, so this is a straight walk up the Parent chain.
            Stack<TreeItemVM> stack = new Stack<TreeItemVM>();

            // Pushes root item.
            stack.Push(this);

            while (stack.Count != 0)
            {
                // Retrieve last element.
                TreeItemVM item = stack.Pop();

                if (item != null)
                {
                    item.IsExpanded = true;

                    if (item.Parent != null)
                    {
                        stack.Push(item.Parent);
                    }
                }
            }
        }

        public TreeItemVM SelectedChild(bool recursive)
        {
            // Each child is tested before the walk descends into it, so the first selected node in
            // preorder wins. This node itself is never tested, and null means nothing below is
            // selected.
            foreach (var node in Nodes)
            {
                if (node.IsSelected)
                {
                    return node;
                }

                if (recursive)
                {
                    TreeItemVM item = node.SelectedChild(recursive);
                    if (item != null)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        public List<TreeItemVM> SetExpandStateAllItems(bool expanded)
        {
            // Iterative depth-first walk over Nodes that sets every node to the given state.
            // Expanding returns the leaves; collapsing returns only root items, so collapsing from
            // a non-root node returns an empty list. Example: root R with leaf A and child B
            // holding leaf C returns [C, A] on expand (pops R, B, C, A) and [R] on collapse.
            Stack<TreeItemVM> stack = new Stack<TreeItemVM>();
            stack.Push(this);

            List<TreeItemVM> items = new List<TreeItemVM>();

            while (stack.Count != 0)
            {
                // Retrieve last element.
                TreeItemVM item = stack.Pop();

                if (!expanded && item.IsRootItem)
                {
                    items.Add(item);
                }

                item.IsExpanded = expanded;

                if (item.Nodes == null || item.Nodes.Count == 0)
                {
                    if (expanded)
                    {
                        items.Add(item);
                    }
                }
                else
                {
                    // Force recursion.
                    foreach (var n in item.Nodes)
                    {
                        stack.Push(n);
                    }
                }
            }

            return items;
        }

        public List<TreeItemVM> SetExpandStateAllViewItems(bool expanded)
        {
            // Same walk as SetExpandStateAllItems, but through NodesView. Children that the view's
            // filter excludes are neither changed nor returned, and a node whose view is empty
            // counts as a leaf.
            Stack<TreeItemVM> stack = new Stack<TreeItemVM>();
            stack.Push(this);

            List<TreeItemVM> items = new List<TreeItemVM>();

            while (stack.Count != 0)
            {
                // Retrieve last element.
                TreeItemVM item = stack.Pop();

                if (!expanded && item.IsRootItem)
                {
                    items.Add(item);
                }

                item.IsExpanded = expanded;

                if (item.NodesView == null || item.NodesView.IsEmpty)
                {
                    if (expanded)
                    {
                        items.Add(item);
                    }
                }
                else
                {
                    // Force recursion.
                    foreach (var n in item.NodesView)
                    {
                        stack.Push((TreeItemVM)n);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// It refreshs the content.
        /// </summary>
        public virtual void Refresh()
        {
        }

        /// <summary>
        /// Recursively refresh all item's content tree.
        /// </summary>
        /// <param name="prefSelected">Preferred selected item.</param>
        public void RefreshAll(TreeItemVM prefSelected)
        {
            // Children refresh before this node, so the subtree is current by the time this node's
            // view is refreshed.
            if (Nodes != null)
            {
                foreach (var node in Nodes)
                {
                    node.RefreshAll(prefSelected);
                }
            }

            // Refresh current.
            Refresh();

            if (NodesView != null)
            {
                NodesView.Refresh();

                // Restore selection if item exist.
                if (prefSelected != null &&
                    (prefSelected.Parent != null && ReferenceEquals(prefSelected.Parent, this)) &&
                    NodesView.PassesFilter(prefSelected))
                {
                    // Each level restores the preferred item only if it is a direct child of this
                    // node and still passes this view's filter. Root-level items are handled by
                    // TreeVM.RefreshAll.
                    prefSelected.IsSelected = true;
                }
            }
        }

        public virtual void SetNodes(List<TreeItemVM> nodeList)
        {
            // The view is rebuilt over the new list, so any filter, sort or grouping on the
            // previous NodesView is dropped, and bindings must re-read NodesView.
            SetPropertyValue(nameof(Nodes), nodeList);
            SetPropertyValue(nameof(NodesView), new ListCollectionView(Nodes));
        }

        public int UpdateCheckedLeafNodesCount()
        {
            // Post-order count. A leaf contributes 1 when checked, an inner node's own IsChecked
            // is ignored, and every node on the way stores its subtotal. Example: a node with one
            // checked leaf, one unchecked leaf and a child holding two checked leaves stores 3,
            // and that child stores 2.
            int nodeCount = 0;

            if (Nodes?.Count > 0)
            {
                Nodes.ForEach(node =>
                                    {
                                        nodeCount += node.UpdateCheckedLeafNodesCount();
                                    });
            }
            else
            {
                nodeCount = (IsChecked == true) ? 1 : 0;
            }

            CheckedLeafNodeCount = nodeCount;

            return nodeCount;
        }

        /// <summary>
        /// It finds the root TreeItemVM element searching from the current one.
        /// </summary>
        /// <returns>The root item TreeItemVM from the current one.</returns>
        public TreeItemVM FindRootNode()
        {
            // Climbs Parent links until it reaches a node with no parent; returns this when it is
            // already a root.
            TreeItemVM root = this; 
            while (root is not null && root.IsRootItem == false)
            {
                root = root.Parent;
            }

            return root;
        }

        /// <summary>
        /// Updates the number of checked nodes.
        /// </summary>
        /// <returns>True if checked node numbers were modified, false in other case.</returns>
        public bool UpdateCheckedNodesNumberForBranch()
        {
            TreeItemVM rootNode = FindRootNode();
            // The root's cached total is read before the recount. The whole tree is recounted, not
            // only this branch, and the result is true only when the root total changed.
            int checkedNodeCount = rootNode.CheckedLeafNodeCount; 
            int checkedNodeNew = rootNode.UpdateCheckedLeafNodesCount();

            return (checkedNodeCount != checkedNodeNew);
        }

        public virtual object Clone()
        {
            // The copy gets the same owner and parent but is not added to the parent's Nodes;
            // CloneTo fills in the rest, cloned children included.
            TreeItemVM item = new TreeItemVM(OwnerTree, Parent, Text1);

            CloneTo(item);

            return item;
        }

        protected virtual void OnExpandChanged()
        {
        }

        protected virtual void CloneTo(TreeItemVM targetItem)
        {
            if (targetItem == null)
            {
                return;
            }

            targetItem.IsActive = IsActive;
            targetItem.IsHighlighted = IsHighlighted;
            // The target shares OwnerTree, so copying a true IsSelected makes the clone the tree's
            // SelectedItem.
            targetItem.IsSelected = IsSelected;
            targetItem.IsVisible = IsVisible;

            targetItem.Id = Id;
            targetItem.Tag = Tag;
            // Goes through the IsChecked setter and so runs the same propagation as a user check.
            // The target has no children yet, because they are attached at the end.
            targetItem.IsChecked = IsChecked;
            targetItem.IsExpanded = IsExpanded;

            targetItem.CheckedLeafNodeCount = CheckedLeafNodeCount;

            if (!string.IsNullOrEmpty(Text2))
            {
                targetItem.Text2 = Text2.Clone() as string;
            }

            if (!string.IsNullOrEmpty(Text3))
            {
                targetItem.Text3 = Text3.Clone() as string;
            }

            if (!string.IsNullOrEmpty(Text4))
            {
                targetItem.Text4 = Text4.Clone() as string;
            }

            // Model is copied only when it implements ICloneable; otherwise the target's Model is
            // left as it was.
            ICloneable cloneableModel = Model as ICloneable;
            if (cloneableModel != null)
            {
                targetItem.Model = cloneableModel.Clone();
            }

            if (Nodes != null)
            {
                // Each child is copied through its own Clone, so the copy reaches the whole
                // subtree, and SetNodes gives the target a fresh view.
                targetItem.SetNodes(new List<TreeItemVM>(Nodes.Select(c => (TreeItemVM)c.Clone()).ToList()));

                foreach (var child in targetItem.Nodes)
                {
                    child.SetPropertyValue(nameof(Parent), targetItem);
                }
            }
        }

        protected virtual bool ContainsFilterText(string filterStr)
        {
            // Case-insensitive substring test against Text1 or Text2, made by upper-casing both
            // sides. A null or empty filter matches every node. Example: filter "lev" matches
            // Text1 "Level 2".
            bool result = true;
            if (!string.IsNullOrEmpty(filterStr))
            {
                result = (Text1 != null && Text1.ToUpper().Contains(filterStr.ToUpper()));
                result |= (Text2 != null && Text2.ToUpper().Contains(filterStr.ToUpper()));
            }
            return result;
        }

        /// <summary>
        /// This method will be called on setting IsChecked property.
        /// It will update all child nodes with same state.
        /// </summary>
        /// <param name="value">True (checked) or false (unchecked).</param>
        private void SetIsChecked(bool value, bool updateChildren, bool updateParent)
        {
            // When the value is unchanged, the method returns at once for false, or when both
            // update flags are off. An unchanged true still propagates.
            if (value == IsChecked)
            {
                // If property value did not change, there is nothing to do (unless 
                // value is false, because in that case we still want to update our 
                // children and / or parent properties).
                if (value == false || (updateChildren == false && updateParent == false))
                {
                    return;
                }
            }
            else
            {
                SetPropertyValue(nameof(IsChecked), value);

                // Only leaves trigger the recount, because inner nodes do not count toward
                // CheckedLeafNodeCount. The event fires on this leaf when the root total changed.
                // OwnerTree must be set.
                if (OwnerTree.NotifyCheckedNodeChanges && Nodes.Count == 0 && UpdateCheckedNodesNumberForBranch())
                {
                    CheckedNodeCountChanged?.Invoke(this, EventArgs.Empty);
                }
            }


            if (updateChildren)
            {
                // Children are updated with updateParent false, so none of them re-evaluates this
                // node while it is being set.
                foreach (TreeItemVM item in Nodes)
                {
                    item.SetIsChecked(value, true, false);
                }
            }

            if (updateParent && Parent != null)
            {
                // A parent is checked when any of its children is checked. It is updated with
                // updateChildren false, so siblings keep their state, and the walk continues to
                // the root. Example: checking leaf A under P, whose other leaf B is unchecked,
                // sets P true and leaves B alone; unchecking A again finds no checked child and
                // sets P false.
                bool set = false;
                foreach (TreeItemVM item in Parent.Nodes)
                {
                    if (item.IsChecked)
                    {
                        set = true;
                        break;
                    }
                }

                Parent.SetIsChecked(set, false, true);
            }
        }
    }
}
