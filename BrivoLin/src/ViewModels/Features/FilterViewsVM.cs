/*
 * View model for a dialog that filters a list of views by name text, checked view types and an
 * optional template, and lets the user take either the whole filtered list or one picked view.
 * Filtering runs through two ListCollectionViews whose predicates read the view-type check boxes,
 * the name text and the current template, and a change to any of these calls RefreshFilter. The
 * checked types, the picked view id and the template name are restorable: OnWindowLoaded reads
 * them back into the lists and OkClicked writes them. Until the window loads and InUse is set, the
 * template predicate passes everything, OK is always enabled and type changes trigger no refresh.
 */
using BrivoLin.Utils;
using BrivoLin.Utils.Interfaces;
using BrivoLin.ViewModels.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace BrivoLin.ViewModels.Features
{
	public class FilterViewsVM : WindowVM, ILocalizationProvider
	{
		/// <summary>
		/// Stored in ViewSelectionType as its int value, so automatic is 0 and selected is 1.
		/// </summary>
		public enum ViewFilterSelectionType
		{
			automatic,
			selected
		}

		public FilterViewsVM(List<ViewTypeItemVM> viewTypes, List<ViewItemVM> allViews
			, List<ViewItemVM> templateViews
			, ILocalizationProvider localizationProvider)
		{
			SetText(localizationProvider);
			// Commands

			Action<object> okButtonClickedAct = OkClicked;
			Predicate<object> okButtonClickedCanAct = CanOkClickedExecute;

			OkButtonClickedCmd = new RelayCommand(okButtonClickedAct, okButtonClickedCanAct);

			// ListCollectionViews

			FilteredViewTypes = new ListCollectionView(viewTypes);

			FilteredViewsLcv = new ListCollectionView(allViews);
			FilteredViewsLcv.MoveCurrentToFirst();
			// Placeholder that heads the template list and is inserted into the caller's own list.
			// The filters treat a selected template whose Id is -1 as no template, so choosing it
			// lets every view through.
			ViewItemVM emptyViewItemTemplate = new ViewItemVM("-"
				, -1, RevitViewType.undefined, -1L);
			templateViews.Insert(0, emptyViewItemTemplate);
			TemplateViewsLcv = new ListCollectionView(templateViews);
			TemplateViewsLcv.MoveCurrentToFirst();
			// Subscribed after the first move, so later template selections, including the restore
			// in OnWindowLoaded, re-run RefreshFilter.
			TemplateViewsLcv.CurrentChanged += OnTemplateViewChanged;
			TemplateViewsLcv.MoveCurrentToFirst();
			// Set only after FilteredViewsLcv exists, because the setter calls
			// SelectionTypeChanged, which moves that list's current item. Automatic mode leaves no
			// view current.
			ViewSelectionType = (int)ViewFilterSelectionType.automatic;
			// Initial bit mask of checked view types. OnWindowLoaded reads it into the check boxes
			// and OkClicked writes them back.
			LastUsedViewTypes = 31L;
			SelectedViewId = -1;
			SelectedFilteredViews = new List<ViewItemVM>();
		}

		public ListCollectionView FilteredViewsLcv { get; private set; }
		public ListCollectionView TemplateViewsLcv { get; private set; }
		public ListCollectionView FilteredViewTypes { get; private set; }
		public List<ViewItemVM> SelectedFilteredViews { get; private set; }
		public RelayCommand OkButtonClickedCmd { get; private set; }

		public int ViewSelectionType
		{
			get
			{
				return PropertyValue<int>(nameof(ViewSelectionType));
			}
			set
			{
				SetPropertyValue(nameof(ViewSelectionType), value);
				SelectionTypeChanged();
			}
		}

		[RestorableProperty]
		public long LastUsedViewTypes
		{
			get
			{
				return PropertyValue<long>(nameof(LastUsedViewTypes));
			}
			set
			{
				SetPropertyValue(nameof(LastUsedViewTypes), value);
			}
		}
		[RestorableProperty]
		public long SelectedViewId
		{
			get
			{
				return PropertyValue<long>(nameof(SelectedViewId));
			}
			set
			{
				SetPropertyValue(nameof(SelectedViewId), value);
			}
		}

		[RestorableProperty]
		public string SelectedTemplateView
		{
			get
			{
				return PropertyValue<string>(nameof(SelectedTemplateView));
			}
			set
			{
				SetPropertyValue(nameof(SelectedTemplateView), value);
			}
		}

		public string FilterViewName
		{
			get => PropertyValue<string>(nameof(FilterViewName));
			set
			{
				SetPropertyValue(nameof(FilterViewName), value);
				RefreshFilter();
			}
		}

		public string Header
		{
			get
			{
				return PropertyValue<string>(nameof(Header));
			}
			set
			{
				SetPropertyValue(nameof(Header), value);
			}
		}

		public string InformationGroupBox
		{
			get
			{
				return PropertyValue<string>(nameof(InformationGroupBox));
			}
			set
			{
				SetPropertyValue(nameof(InformationGroupBox), value);
			}
		}
		public string InformationText1
		{
			get
			{
				return PropertyValue<string>(nameof(InformationText1));
			}
			set
			{
				SetPropertyValue(nameof(InformationText1), value);
			}
		}
		public string InformationText2
		{
			get
			{
				return PropertyValue<string>(nameof(InformationText2));
			}
			set
			{
				SetPropertyValue(nameof(InformationText2), value);
			}
		}
		public string InformationText3
		{
			get
			{
				return PropertyValue<string>(nameof(InformationText3));
			}
			set
			{
				SetPropertyValue(nameof(InformationText3), value);
			}
		}
		public string FilterGroupBox
		{
			get
			{
				return PropertyValue<string>(nameof(FilterGroupBox));
			}
			set
			{
				SetPropertyValue(nameof(FilterGroupBox), value);
			}
		}
		public string FilterByNameText
		{
			get
			{
				return PropertyValue<string>(nameof(FilterByNameText));
			}
			set
			{
				SetPropertyValue(nameof(FilterByNameText), value);
			}
		}
		public string FilterByViewTypesText
		{
			get
			{
				return PropertyValue<string>(nameof(FilterByViewTypesText));
			}
			set
			{
				SetPropertyValue(nameof(FilterByViewTypesText), value);
			}
		}
		public string FilterByTemplateViews
		{
			get
			{
				return PropertyValue<string>(nameof(FilterByTemplateViews));
			}
			set
			{
				SetPropertyValue(nameof(FilterByTemplateViews), value);
			}
		}
		public string SelectionsGroupBox
		{
			get
			{
				return PropertyValue<string>(nameof(SelectionsGroupBox));
			}
			set
			{
				SetPropertyValue(nameof(SelectionsGroupBox), value);
			}
		}
		public string AutomaticViewSelectionText
		{
			get
			{
				return PropertyValue<string>(nameof(AutomaticViewSelectionText));
			}
			set
			{
				SetPropertyValue(nameof(AutomaticViewSelectionText), value);
			}
		}
		public string SelectedViewText
		{
			get
			{
				return PropertyValue<string>(nameof(SelectedViewText));
			}
			set
			{
				SetPropertyValue(nameof(SelectedViewText), value);
			}
		}
		public string FilteredViewsGroupBox
		{
			get
			{
				return PropertyValue<string>(nameof(FilteredViewsGroupBox));
			}
			set
			{
				SetPropertyValue(nameof(FilteredViewsGroupBox), value);
			}
		}

		public string OkButton
		{
			get
			{
				return PropertyValue<string>(nameof(OkButton));
			}
			set
			{
				SetPropertyValue(nameof(OkButton), value);
			}
		}
		public string CancelButton
		{
			get
			{
				return PropertyValue<string>(nameof(CancelButton));
			}
			set
			{
				SetPropertyValue(nameof(CancelButton), value);
			}
		}

		public override void OnWindowLoaded()
		{
			base.OnWindowLoaded();

			// Update view types state from restorable state
			foreach (ViewTypeItemVM viewType in FilteredViewTypes)
			{
				// A type is checked only when all its Id bits are set in the mask: with mask 5, Id
				// 4 gives 4 & 5 = 4 and is checked, while Id 2 gives 0 and is not.
				if ((viewType.Id & LastUsedViewTypes) == viewType.Id)
				{
					viewType.IsChecked = true;
				}
				else
				{
					viewType.IsChecked = false;
				}
				// Attached after the check state is set, so setting the states above cannot reach
				// this handler; RefreshFilter runs once below.
				viewType.ValueChanged += OnViewTypeChanged;
			}

			RefreshFilter();

			// Selects the selected or last selected view

			foreach (SimpleItemVM item in FilteredViewsLcv)
			{
				// Restores the picked view by id; when no view matches, the current item stays as
				// it was.
				if (item.Id == SelectedViewId)
				{
					FilteredViewsLcv.MoveCurrentTo(item);
					break;
				}
			}

			if (!string.IsNullOrEmpty(SelectedTemplateView))
			{
				foreach (SimpleItemVM item in TemplateViewsLcv)
				{
					// Templates are matched by display text, not by id. Moving to a match fires
					// OnTemplateViewChanged and filters the views again.
					if (item.Text1 == SelectedTemplateView)
					{
						TemplateViewsLcv.MoveCurrentTo(item);
						break;
					}
				}
			}
		}
		 
		private void SetText(ILocalizationProvider textProvider)
		{
			Header = textProvider.Header;
			InformationGroupBox = textProvider.InformationGroupBox;
			InformationText1 = textProvider.InformationText1;
			InformationText2 = textProvider.InformationText2;
			InformationText3 = textProvider.InformationText3;
			FilterGroupBox = textProvider.FilterGroupBox;
			FilterByNameText = textProvider.FilterByNameText;
			FilterByViewTypesText = textProvider.FilterByViewTypesText;
			FilterByTemplateViews = textProvider.FilterByTemplateViews;
			SelectionsGroupBox = textProvider.SelectionsGroupBox;
			AutomaticViewSelectionText = textProvider.AutomaticViewSelectionText;
			SelectedViewText = textProvider.SelectedViewText;
			FilteredViewsGroupBox = textProvider.FilteredViewsGroupBox;
			OkButton = textProvider.OkButton;
			CancelButton = textProvider.CancelButton;
		}

		private void SelectionTypeChanged()
		{
			ViewFilterSelectionType selectionType = (ViewFilterSelectionType)ViewSelectionType;
			// Automatic mode uses the whole filtered list, so no single view stays current;
			// selected mode starts at the first visible view.
			if (selectionType == ViewFilterSelectionType.automatic)
			{
				FilteredViewsLcv.MoveCurrentTo(null);
			}
			else
			{
				FilteredViewsLcv.MoveCurrentToFirst();
			}
		}

		private void OnViewTypeChanged(object item, EventArgs e)
		{
			// Ignores check-box changes until the window has loaded.
			if (!InUse)
				return;
			RefreshFilter();
		}

		/// <summary>
		/// In automatic mode, OK is enabled only when at least one view passes the filter; in
		/// selected mode, only when a view is current. Before the window loads it is always
		/// enabled.
		/// </summary>
		private bool CanOkClickedExecute(object obj)
		{
			if (!InUse)
				return true;

			ViewFilterSelectionType selectionType = (ViewFilterSelectionType)ViewSelectionType;
			if (selectionType == ViewFilterSelectionType.automatic)
			{
				if (FilteredViewsLcv.IsEmpty)
					return false;
			}
			else
			{
				if (FilteredViewsLcv.CurrentItem == null)
					return false;
			}
			return true;
		}
		private void OkClicked(object buttonObj)
		{
			ViewFilterSelectionType selectionType = (ViewFilterSelectionType)ViewSelectionType;
			if (selectionType == ViewFilterSelectionType.automatic)
			{
				// Writes each check box back into its Id bits: with mask 5, checking Id 2 gives 7,
				// and then unchecking Id 4 gives 3. Bits of types not in the list stay as they
				// were.
				foreach (ViewTypeItemVM vti in FilteredViewTypes)
				{
					if (vti.IsChecked)
					{
						LastUsedViewTypes |= vti.Id;
					}
					else
					{
						LastUsedViewTypes &= ~(vti.Id);
					}
				}
			}
			else
			{
				if (FilteredViewsLcv.CurrentItem != null)
				{
					SimpleItemVM vi = (SimpleItemVM)FilteredViewsLcv.CurrentItem;
					SelectedViewId = vi.Id;
				}
			}
			// collect the filtered views
			foreach (ViewItemVM vi in FilteredViewsLcv)
			{
				// Views are collected in both modes, so selected mode also returns every view that
				// passes the filter, not just the picked one.
				SelectedFilteredViews.Add(vi);
			}

			if (TemplateViewsLcv.CurrentItem != null)
			{
				SimpleItemVM ti = (SimpleItemVM)TemplateViewsLcv.CurrentItem;
				// Stored by display text, which is how OnWindowLoaded finds it again.
				SelectedTemplateView = ti.Text1;
			}
		}
		private void RefreshFilter()
		{
			// The view predicate reads the template list's current item and the template predicate
			// reads the type check boxes, so refreshing both keeps the two lists on the same
			// state.
			FilteredViewsLcv.Filter = ViewItemVisibility;
			FilteredViewsLcv.RefreshSafe();

			TemplateViewsLcv.Filter = ViewTemplateItemVisibility;
			TemplateViewsLcv.RefreshSafe();
		}
		private bool ViewTemplateItemVisibility(object obj)
		{
			if (!InUse)
				return true;

			// An item that is not a ViewItemVM throws on this cast; a null item is hidden.
			ViewItemVM viewItem = (ViewItemVM)obj;
			if (viewItem == null)
				return false;

			// The entry with Id -1 always stays, so the no-template choice can still be selected.
			if (viewItem.Id == -1)
			{
				return true;
			}

			bool isVisible = true;
			// The first type entry with the same ViewType decides; a view whose type has no entry
			// stays visible.
			foreach (ViewTypeItemVM viewType in FilteredViewTypes)
			{
				if (viewType.ViewType == viewItem.ViewType)
				{
					if (viewType.IsChecked)
					{
						isVisible = true;
						break;
					}
					else
					{
						isVisible = false;
						break;
					}
				}
			}

			return isVisible;
		}

		private bool ViewItemVisibility(object obj)
		{
			string filterText = FilterViewName;
			ViewItemVM itemVM = (ViewItemVM)obj;
			if (itemVM == null)
			{
				return false;
			}
			bool isVisibleCondition1 = true;
			// Case-insensitive substring match: the filter text "plan" keeps "Level 1 Plan", and
			// empty text keeps every name.
			if (!string.IsNullOrEmpty(filterText))
			{
				isVisibleCondition1 = itemVM.Text1.ToLower().Contains(filterText.ToLower());
			}

			if (isVisibleCondition1)
			{
				foreach (ViewTypeItemVM viewType in FilteredViewTypes)
				{
					if (viewType.ViewType == itemVM.ViewType)
					{
						if (viewType.IsChecked)
						{
							isVisibleCondition1 = true;
							break;
						}
						else
						{
							isVisibleCondition1 = false;
							break;
						}
					}
				}
			}
			if (isVisibleCondition1)
			{
				if (TemplateViewsLcv.CurrentItem != null)
				{
					ViewItemVM selectedTemplateItem = (ViewItemVM)TemplateViewsLcv.CurrentItem;
					// A real template keeps only views whose ViewTemplateId equals its Id, so
					// views with ViewTemplateId -1 are hidden. With no current template item,
					// every view passes.
					if (selectedTemplateItem.Id != -1)
					{
						// templated views must have the selected template
						if (itemVM.ViewTemplateId != -1
							&& itemVM.ViewTemplateId == selectedTemplateItem.Id)
						{
							isVisibleCondition1 = true;
						}
						else
						{
							isVisibleCondition1 = false;
						}
					}
					else
					{
						isVisibleCondition1 = true;
					}
				}
			}
			return isVisibleCondition1;
		}

		private void OnTemplateViewChanged(object sender, EventArgs e)
		{
			RefreshFilter();
		}
	}
}
