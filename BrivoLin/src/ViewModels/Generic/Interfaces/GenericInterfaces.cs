/*
 * Typed attachments: IItemVM<T> only reads one, while IAttachmentHostVM<T> can replace it.
 */
using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.ViewModels.Generic.Interfaces
{
	public interface IItemVM<T> : IItemVM
	{
		T Attachment { get; }
	}

	public interface IAttachmentHostVM<T>
	{
		T Attachment { get; set; }
	}
}
