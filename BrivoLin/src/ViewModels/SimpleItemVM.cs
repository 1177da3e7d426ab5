/*
 * Keeps every property in VMBase's name-keyed store, so each set raises PropertyChanged and an
 * unset property reads as its default: null texts and Model, 0 for Id and Role, false for
 * IsSelected. The constructors form one chain that ends at the parameterless one, which sets
 * IsActive; each link then adds its own fields.
 */
using BrivoLin.ViewModels.Interfaces;
using System;

namespace BrivoLin.ViewModels
{
	/// <summary>
	/// List item with up to four texts, an id, a role and a model object. Items start active and
	/// sort by Text1 in natural order.
	/// </summary>
	public class SimpleItemVM : VMBase, IItemVM, IComparable
	{
		public SimpleItemVM()
		{
			IsActive = true;
		}
		/// <summary>
		/// Chains to the two-text constructor with an empty Text2, so Text2 is "" here but null
		/// after the parameterless constructor.
		/// </summary>
		public SimpleItemVM(string text)
			: this(text, string.Empty)
		{ }
		/// <summary>
		/// Runs the one-text constructor first, so Text2 is also empty; Id is set last.
		/// </summary>
		public SimpleItemVM(string text, long id)
			: this(text)
		{
			Id = id;
		}
		public SimpleItemVM(string text1, string text2)
			: this()
		{
			Text1 = text1;
			Text2 = text2;
		}
		public SimpleItemVM(string text1, string text2, long id)
			: this(text1, text2)
		{
			Id = id;
		}
		public SimpleItemVM(string text1, string text2, string text3, long id)
			: this(text1, text2, id)
		{
			Text3 = text3;
		}
		public SimpleItemVM(string text1, string text2, string text3, string text4, long id)
			: this(text1, text2, text3, id)
		{
			Text4 = text4;
		}

		public string Text1
		{
			get { return PropertyValue<string>(nameof(Text1)); }
			set { SetPropertyValue(nameof(Text1), value); }
		}
		public string Text2
		{
			get { return PropertyValue<string>(nameof(Text2)); }
			set { SetPropertyValue(nameof(Text2), value); }
		}
		public string Text3
		{
			get { return PropertyValue<string>(nameof(Text3)); }
			set { SetPropertyValue(nameof(Text3), value); }
		}
		public string Text4
		{
			get { return PropertyValue<string>(nameof(Text4)); }
			set { SetPropertyValue(nameof(Text4), value); }
		}
		public long Id
		{
			get { return PropertyValue<long>(nameof(Id)); }
			set { SetPropertyValue(nameof(Id), value); }
		}
		public int Role
		{
			get { return PropertyValue<int>(nameof(Role)); }
			set { SetPropertyValue(nameof(Role), value); }
		}
		public object Model
		{
			get { return PropertyValue<object>(nameof(Model)); }
			set { SetPropertyValue(nameof(Model), value); }
		}
		public bool IsSelected
		{
			get { return PropertyValue<bool>(nameof(IsSelected)); }
			set { SetPropertyValue(nameof(IsSelected), value); }
		}
		public bool IsActive
		{
			get { return PropertyValue<bool>(nameof(IsActive)); }
			set { SetPropertyValue(nameof(IsActive), value); }
		}

		/// <summary>
		/// Example: comparing "Room 9" with "Room 11", StrCmpLogicalW reads the digit runs as
		/// numbers, 9 before 11, so the result is negative and this item sorts first. A plain
		/// ordinal compare would put "Room 11" first.
		/// </summary>
		public virtual int CompareTo(object obj)
		{
			// Like TreeItemVM: anything that is not a SimpleItemVM compares as equal.
			SimpleItemVM item = obj as SimpleItemVM;
			if (item == null)
			{
				return 0;
			}
			return new BrivoLin.Utils.NaturalStringOrderComparer().Compare(Text1, item.Text1);
		}

		/// <summary>
		/// Returns Text1 as it is, so an item without Text1 gives null.
		/// </summary>
		public override string ToString()
		{
			return Text1;
		}
	}
}
