/*
 * Generic list item view model that keeps a typed object in the base Model property. Its
 * constructor overloads pass texts and an optional id on to the base class.
 */
using BrivoLin.ViewModels.Generic.Interfaces;
using System;

namespace BrivoLin.ViewModels.Generic
{
	public class SimpleItemVM<T> : SimpleItemVM
		, IItemVM<T>
		, IEquatable<SimpleItemVM<T>>
		where T : class
	{
		public SimpleItemVM(string text1, string text2, T attachement)
			: base(text1, text2)
		{
			Model = attachement;
		}
		/// <summary>
		/// Chains to the two-text overload, then sets Text3 on top of it.
		/// </summary>
		public SimpleItemVM(string text1, string text2, string text3, T attachement)
			: this(text1, text2, attachement)
		{
			Text3 = text3;
		}
		public SimpleItemVM(string text, T attachement)
			: base(text)
		{
			Model = attachement;
		}
		public SimpleItemVM(string text, long id, T attachement)
			: base(text, id)
		{
			Model = attachement;
		}
		public SimpleItemVM(string text1, string text2, long id, T attachement)
			: base(text1, text2, id)
		{
			Model = attachement;
		}
		public SimpleItemVM(string text1, string text2, string text3, long id, T attachement)
			: base(text1, text2, text3, id)
		{
			Model = attachement;
		}
		public SimpleItemVM(string text1, string text2, string text3, string text4, long id, T attachement)
			: base(text1, text2, text3, text4, id)
		{
			Model = attachement;
		}
		public SimpleItemVM(T attachement)
			: base()
		{
			Model = attachement;
		}

		public SimpleItemVM()
		{ }

		/// <summary>
		/// Read back with as, so the result is null whenever Model is null or is not a T.
		/// </summary>
		public T Attachment
		{
			get
			{
				return Model as T;
			}
		}

		/// <summary>
		/// Comparison is delegated entirely to the base Equals, with no check of its own.
		/// </summary>
		public virtual bool Equals(SimpleItemVM<T> otherItem)
		{
			return base.Equals(otherItem);
		}
	}
}
