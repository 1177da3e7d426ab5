/*
 * Tree view-model for multiple selection. It adds SelectedItems and an ItemsSelected event that
 * carries the chosen list. Its private SelectedItem and ItemSelected hide the single-selection
 * members only inside this class. Items reach their tree through a TreeVM reference, so their
 * IsSelected still updates the base SelectedItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Utils;

namespace BrivoLin.ViewModels
{
    public class MultiSelectTreeVM : TreeVM
    {
        public MultiSelectTreeVM() : base()
        {
            ItemSelected  = null;
        }

        // Hidden because of items single.
        TreeItemVM SelectedItem 
        { 
            get;
            set;
        }

        // To hide event from inherited class.
        new private event EventHandler<TreeItemVMEventArgs> ItemSelected;
        // New implementation for a multiple selection.
        public event EventHandler<TreeItemsVMEventArgs> ItemsSelected;


        /// <summary>
        /// It gets the multiple selected items.
        /// </summary>
        public virtual List<TreeItemVM> SelectedItems
        {
            get
            {
                return PropertyValue(() => SelectedItems);
            }
            set
            {
                // Every set raises ItemsSelected with the new list, even when the list is
                // unchanged.
                SetPropertyValue(() => SelectedItems, value);

                if(ItemsSelected != null)
                {
                    ItemsSelected(this, new TreeItemsVMEventArgs(value));
                }
            }
        }
    }
}
