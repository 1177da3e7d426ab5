/*
 * Backs a dialog that offers up to four revision lists, each wrapped in a ListCollectionView with
 * its own selection, enabled flag and radio-button checked flag. The two shorter constructors
 * differ only in whether a fourth list is given and whether radio mode is on, and both pass
 * everything to the five-argument constructor, which seeds each list's state from the items
 * flagged IsSelected. In radio mode the lists are processed from fourth to first, so the
 * lowest-numbered list with a preselected item ends up as the only checked one. The OK command
 * stays disabled until CanOkCmdExecute finds a usable selection, under a stricter rule whenever
 * lists beyond the first exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using System.Windows.Data;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    ///<summary>
    /// View model for DesignModelOptionsWindow
    ///</summary>
    public class DesignModelOptionsWindowVM : WindowVM
    {
        ///<summary>
        /// Constructor
        ///</summary>
        ///<param name="revisions1">ComboBox1 data</param>
        ///<param name="revisions2">ComboBox2 data</param>
        ///<param name="revisions3">ComboBox3 data</param>
        public DesignModelOptionsWindowVM(List<SimpleItemVM> revisions1, 
                                          List<SimpleItemVM> revisions2, 
                                          List<SimpleItemVM> revisions3,
                                          bool useRadioButtons = false)
            : this(revisions1, revisions2, revisions3, null, useRadioButtons)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="revisions1">ComboBox1 data</param>
        /// <param name="revisions2">ComboBox2 data</param>
        /// <param name="revisions3">ComboBox3 data</param>
        /// <param name="revisions4">ComboBox4 data</param>
        public DesignModelOptionsWindowVM(List<SimpleItemVM> revisions1,
                                          List<SimpleItemVM> revisions2,
                                          List<SimpleItemVM> revisions3,
                                          List<SimpleItemVM> revisions4)
            : this(revisions1, revisions2, revisions3, revisions4, false)
        {
        }

        ///<summary>
        /// Constructor
        ///</summary>
        /// <param name="revisions1">ComboBox1 data</param>
        /// <param name="revisions2">ComboBox2 data</param>
        /// <param name="revisions3">ComboBox3 data</param>
        /// <param name="revisions4">ComboBox4 data</param>
        public DesignModelOptionsWindowVM(List<SimpleItemVM> revisions1, 
                                          List<SimpleItemVM> revisions2, 
                                          List<SimpleItemVM> revisions3,
                                          List<SimpleItemVM> revisions4,
                                          bool useRadioButtons)
        {
            // Lists are handled from 4 down to 1 because each block may clear checks that earlier
            // blocks set on higher-numbered lists, so this order decides which list wins in radio
            // mode. A null list leaves its view, selection, enabled and checked properties
            // unassigned, and CanOkCmdExecute then treats that list as absent.
            if (revisions4 != null)
            {
                // ListCollectionView wraps the caller's list rather than copying it, so the view
                // and the caller share the same items.
                Revisions4 = new ListCollectionView(revisions4);
                // Only the first item with IsSelected set becomes the selection; any further
                // flagged items are ignored, and with none flagged the selection is null.
                SelectedRevision4 = revisions4.FirstOrDefault(x => x.IsSelected);
                // An empty list disables its combo box but still counts as present for the OK
                // rule, because the view itself is non-null.
                Revision4Enabled = revisions4.Count > 0;
                // The radio button starts checked only when the list has a preselected item.
                Revision4Checked = SelectedRevision4 != null;
            }

            if (revisions3 != null)
            {
                Revisions3 = new ListCollectionView(revisions3);
                SelectedRevision3 = revisions3.FirstOrDefault(x => x.IsSelected);
                Revision3Enabled = revisions3.Count > 0;
                Revision3Checked = SelectedRevision3 != null;

                // In radio mode a checked third list unchecks the fourth; without radio mode
                // several lists may stay checked at the same time.
                if (useRadioButtons && Revision3Checked)
                {
                    Revision4Checked = false;
                }
            }

            if (revisions2 != null)
            {
                Revisions2 = new ListCollectionView(revisions2);
                SelectedRevision2 = revisions2.FirstOrDefault(x => x.IsSelected);
                Revision2Enabled = revisions2.Count > 0;
                Revision2Checked = SelectedRevision2 != null;

                // Example: with useRadioButtons true and items preselected in lists 2 and 4, block
                // 4 first sets Revision4Checked, then this block checks list 2 and clears 3 and 4,
                // leaving only list 2 checked.
                if (useRadioButtons && Revision2Checked)
                {
                    Revision3Checked = false;
                    Revision4Checked = false;
                }
            }

            if (revisions1 != null)
            {
                Revisions1 = new ListCollectionView(revisions1);
                SelectedRevision1 = revisions1.FirstOrDefault(x => x.IsSelected);
                Revision1Enabled = revisions1.Count > 0;
                Revision1Checked = SelectedRevision1 != null;

                // A preselected item in the first list overrides every other list in radio mode.
                if (useRadioButtons && Revision1Checked)
                {
                    Revision2Checked = false;
                    Revision3Checked = false;
                    Revision4Checked = false;
                }
            }

            // The two handlers are bound to delegates so that OkCommand runs OkCmdExecute and asks
            // CanOkCmdExecute whether it may run.
            Action<object> okCmdExec = OkCmdExecute;
            Predicate<object> okCanExec = CanOkCmdExecute;
            OkCommand = new RelayCommand(okCmdExec, okCanExec);
        }

        #region Public properties
        /// <summary>
        /// Combo box 1 item source
        /// </summary>
        public ListCollectionView Revisions1
        {
            // The private setter fixes the item source at construction; the selection and the
            // flags stay publicly settable, for example through binding.
            get { return PropertyValue<ListCollectionView>(() => Revisions1); }
            private set { SetPropertyValue<ListCollectionView>(() => Revisions1, value); }
        }

        /// <summary>
        /// Selected revisions for combo box 1
        /// </summary>
        public SimpleItemVM SelectedRevision1
        {
            get { return PropertyValue<SimpleItemVM>(() => SelectedRevision1); }
            set { SetPropertyValue<SimpleItemVM>(() => SelectedRevision1, value); }
        }

        /// <summary>
        /// Is Combo box 1 enabled/disabled
        /// </summary>
        public bool Revision1Enabled
        {
            get { return PropertyValue<bool>(() => Revision1Enabled); }
            set { SetPropertyValue<bool>(() => Revision1Enabled, value); }
        }

        /// <summary>
        /// Is first radio button checked
        /// </summary>
        public bool Revision1Checked
        {
            get { return PropertyValue<bool>(() => Revision1Checked); }
            // Setting a Checked flag does not clear the others; only the constructor keeps at most
            // one flag true, and only in radio mode.
            set { SetPropertyValue<bool>(() => Revision1Checked, value); }
        }

        /// <summary>
        /// Combo box 2 item source
        /// </summary>
        public ListCollectionView Revisions2
        {
            get { return PropertyValue<ListCollectionView>(() => Revisions2); }
            private set { SetPropertyValue<ListCollectionView>(() => Revisions2, value); }
        }

        /// <summary>
        /// Selected revisions for combo box 2
        /// </summary>
        public SimpleItemVM SelectedRevision2
        {
            get { return PropertyValue<SimpleItemVM>(() => SelectedRevision2); }
            set { SetPropertyValue<SimpleItemVM>(() => SelectedRevision2, value); }
        }

        /// <summary>
        /// Is Combo box 2 enabled/disabled
        /// </summary>
        public bool Revision2Enabled
        {
            get { return PropertyValue<bool>(() => Revision2Enabled); }
            set { SetPropertyValue<bool>(() => Revision2Enabled, value); }
        }

        /// <summary>
        /// Is second radio button checked
        /// </summary>
        public bool Revision2Checked
        {
            get { return PropertyValue<bool>(() => Revision2Checked); }
            set { SetPropertyValue<bool>(() => Revision2Checked, value); }
        }

        /// <summary>
        /// Combo box 3 item source
        /// </summary>
        public ListCollectionView Revisions3
        {
            get { return PropertyValue<ListCollectionView>(() => Revisions3); }
            private set { SetPropertyValue<ListCollectionView>(() => Revisions3, value); }
        }

        /// <summary>
        /// Selected revisions for combo box 3
        /// </summary>
        public SimpleItemVM SelectedRevision3
        {
            get { return PropertyValue<SimpleItemVM>(() => SelectedRevision3); }
            set { SetPropertyValue<SimpleItemVM>(() => SelectedRevision3, value); }
        }

        /// <summary>
        /// Is Combo box 3 enabled/disabled
        /// </summary>
        public bool Revision3Enabled
        {
            get { return PropertyValue<bool>(() => Revision3Enabled); }
            set { SetPropertyValue<bool>(() => Revision3Enabled, value); }
        }

        /// <summary>
        /// Is third radio button checked
        /// </summary>
        public bool Revision3Checked
        {
            get { return PropertyValue<bool>(() => Revision3Checked); }
            set { SetPropertyValue<bool>(() => Revision3Checked, value); }
        }

        /// <summary>
        /// Combo box 4 item source
        /// </summary>
        public ListCollectionView Revisions4
        {
            get { return PropertyValue<ListCollectionView>(() => Revisions4); }
            private set { SetPropertyValue<ListCollectionView>(() => Revisions4, value); }
        }

        /// <summary>
        /// Selected revisions for combo box 4
        /// </summary>
        public SimpleItemVM SelectedRevision4
        {
            get { return PropertyValue<SimpleItemVM>(() => SelectedRevision4); }
            set { SetPropertyValue<SimpleItemVM>(() => SelectedRevision4, value); }
        }

        /// <summary>
        /// Is Combo box 4 enabled/disabled
        /// </summary>
        public bool Revision4Enabled
        {
            get { return PropertyValue<bool>(() => Revision4Enabled); }
            set { SetPropertyValue<bool>(() => Revision4Enabled, value); }
        }

        /// <summary>
        /// Is fourth radio button checked
        /// </summary>
        public bool Revision4Checked
        {
            get { return PropertyValue<bool>(() => Revision4Checked); }
            set { SetPropertyValue<bool>(() => Revision4Checked, value); }
        }

        /// <summary>
        /// OK Command
        /// </summary>
        public RelayCommand OkCommand { get; private set; }
        #endregion

        /// <summary>
        /// OK command handler
        /// </summary>
        /// <param name="param">Command paramater</param>
        private void OkCmdExecute(object param)
        {
        }

        /// <summary>
        /// OK command can execute handler
        /// </summary>
        /// <param name="param">Command paramater</param>
        private bool CanOkCmdExecute(object param)
        {
            // InUse comes from the WindowVM base, and while it is false OK stays disabled whatever
            // is selected.
            if (!InUse)
                return false;

            // If any of lists 2 to 4 was supplied, even as an empty list, OK needs a list that is
            // both checked and has a selection.
            if (Revisions2 != null ||
                Revisions3 != null ||
                Revisions4 != null)
            {
                // Example: list 1 checked with no selection and list 3 unchecked with a selection
                // gives false; checking list 3 makes it true.
                if ((Revision1Checked && SelectedRevision1 != null) ||
                    (Revision2Checked && SelectedRevision2 != null) ||
                    (Revision3Checked && SelectedRevision3 != null) ||
                    (Revision4Checked && SelectedRevision4 != null))
                {
                    return true;
                }

                return false;
            }
            else
            {
                // With only the first list supplied, its checked flag is ignored and any selection
                // in it enables OK.
                return SelectedRevision1 != null;
            }
        }
    }
}
