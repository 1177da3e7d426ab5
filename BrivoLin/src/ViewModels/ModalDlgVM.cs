using BrivoLin.Utils;
using System.Windows.Forms;

namespace BrivoLin.ViewModels
{
	/// <summary>
	/// View model of a modal dialog shown by ModalWindow: setting IsOpen to true shows the dialog
	/// and returns when it is closed. OkCommand and CancelCommand set DialogResult and close it.
	/// </summary>
	public class ModalDlgVM : VMBase
	{
		public ModalDlgVM()
			: base()
		{
			DialogResult = DialogResult.None;
			OkCommand = new RelayCommand(p => CloseDialog(DialogResult.OK));
			CancelCommand = new RelayCommand(p => CloseDialog(DialogResult.Cancel));
		}

		public bool IsOpen
		{
			get { return PropertyValue<bool>(nameof(IsOpen)); }
			set { SetPropertyValue(nameof(IsOpen), value); }
		}

		public DialogResult DialogResult
		{
			get { return PropertyValue<DialogResult>(nameof(DialogResult)); }
			set { SetPropertyValue(nameof(DialogResult), value); }
		}

		public RelayCommand OkCommand { get; private set; }

		public RelayCommand CancelCommand { get; private set; }

		private void CloseDialog(DialogResult result)
		{
			DialogResult = result;
			IsOpen = false;
		}
	}
}
