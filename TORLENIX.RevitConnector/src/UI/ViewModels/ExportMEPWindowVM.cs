/*
 * Holds the export dialog's choice of ventilation and piping, plus a revision description for
 * each, and enables OK only while the window is in use and at least one of the two is chosen.
 */
using BrivoLin.Utils;
using BrivoLin.ViewModels;
using BrivoLin.ViewModels.Utils;

namespace TORLENIX.RevitConnector.UI.ViewModels
{
    public class ExportMEPWindowVM : WindowVM
    {
        public ExportMEPWindowVM() : base()
        {
            // Starts with ventilation only, so the discipline condition for OK already holds in a
            // new dialog.
            ExportVentilation = true;
            ExportPiping = false;
            VentRevisionDescription = string.Empty;
            PipeRevisionDescription = string.Empty;

            this.OkCmd = new RelayCommand(this.OkCmdExecute, this.CanOkCmdExecute);
        }

        #region Public properties
        /// <summary>
        /// Only the two discipline flags carry RestorableProperty; the revision descriptions start
        /// empty every time the view model is built.
        /// </summary>
        [RestorableProperty]
        public bool ExportVentilation
        {
            get { return PropertyValue<bool>(() => ExportVentilation); }
            set { SetPropertyValue<bool>(() => ExportVentilation, value); }
        }

        [RestorableProperty]
        public bool ExportPiping
        {
            get { return PropertyValue<bool>(() => ExportPiping); }
            set { SetPropertyValue<bool>(() => ExportPiping, value); }
        }

        public string VentRevisionDescription
        {
            get { return PropertyValue<string>(() => VentRevisionDescription); }
            set { SetPropertyValue<string>(() => VentRevisionDescription, value); }
        }

        public string PipeRevisionDescription
        {
            get { return PropertyValue<string>(() => PipeRevisionDescription); }
            set { SetPropertyValue<string>(() => PipeRevisionDescription, value); }
        }
        #endregion

        #region Commands
        public RelayCommand OkCmd { get; private set; }
        #endregion

        private void OkCmdExecute(object param)
        {
        }

        private bool CanOkCmdExecute(object param)
        {
            if (!this.InUse)
                return false;

            // With both flags false OK is disabled; either flag, or both, enables it.
            if (ExportVentilation || ExportPiping)
                return true;

            return false;
        }
    }
}
