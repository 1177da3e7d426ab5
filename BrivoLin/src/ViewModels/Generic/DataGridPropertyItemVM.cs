/*
 * Adds a typed, settable attachment to a data grid property item; the name is passed to the base
 * constructor unchanged.
 */
using BrivoLin.ViewModels.Generic.Interfaces;

namespace BrivoLin.ViewModels.Generic
{
	public abstract class DataGridPropertyItemVM<T>
		: DataGridPropertyItemVM
		, IAttachmentHostVM<T>
	{

		public DataGridPropertyItemVM(string name, T attachement)
			: base(name)
		{
			Attachment = attachement;
		}

		public T Attachment { get; set; }
	}
}
