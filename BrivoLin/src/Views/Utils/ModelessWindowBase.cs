using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Base of windows shown with Show(): OK and Cancel close the window without DialogResult,
    /// which cannot be set on a modeless window.
    /// </summary>
    public class ModelessWindowBase : WindowBase
    {
        protected override void OkClicked()
        {
            if (DataContext is IConfirmOnExitVM && !(DataContext as IConfirmOnExitVM).ConfirmOnOK())
            {
                return;
            }
            Close();
        }

        protected override void CancelClicked()
        {
            // OnClosing asks IConfirmOnExitVM.ConfirmOnCancel.
            Close();
        }
    }
}
