using Interfaces = TORLENIX.RevitConnector.UI.ProgressBar.Interfaces;

namespace TORLENIX.RevitConnector.UI.ProgressBar {
    /// <summary>
    /// Indeterminite progress bar.
    /// </summary>
    public class IndeterminateProgressBar : IDisposable {
        /// <summary>
        /// The window showing the status and progress. (service member)
        /// </summary>
        private ProgressBar m_bar;

        /// <summary>
        /// Owner window. If it is null the owner will be the main window of Revit.
        /// </summary>
        private System.Windows.Forms.IWin32Window m_owner;

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of class.
        /// </summary>
        //--------------------------------------------------------------------------------
        public IndeterminateProgressBar() {
            // No window exists until start is called; isStarted and checkIsCanceled depend on this
            // null state.
            m_bar = null;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Implements the Dispose method of the IDisposable interface.
        /// </summary>
        //--------------------------------------------------------------------------------
        public void Dispose() {
            // Disposing closes any open dialog, so a using block always tears the window down.
            stop();
        }

        /// <summary>
        /// Method to initialize and show the progress dialog (service method).
        /// </summary>
        /// <param name="headerText">Header text.</param>
        /// <param name="progressText">Progress header information.</param>
        /// <param name="cancelButtonEnabled">Specify the cancel button should be enabled.</param>
        //--------------------------------------------------------------------------------
        public void start(string headerText, string progressText, bool cancelButtonEnabled) {
            // A second start closes the previous window first, so only one dialog per instance is
            // ever open.
            stop();

            // Without an owner set through setOwner, the dialog is parented to the Revit main
            // window.
            m_bar = new ProgressBar(m_owner ?? new Utils.Win32Handle(Utils.RevitUtils.GetRevitMainWindowHandle()));
            // An indeterminate run uses a range of 0 to 0, so no value steps are shown.
            m_bar.StartIndeterminate(headerText, progressText, cancelButtonEnabled);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Stops and closes the progress dialog
        /// </summary>
        //--------------------------------------------------------------------------------
        public void stop() {
            // Safe to call repeatedly; after the first call the bar is null and nothing happens.
            if (m_bar != null) {
                m_bar.Stop();
                m_bar = null;
            }
        }
        /// <summary>
        /// Checks whether the progrees dialog is currently visible.
        /// </summary>
        /// <returns>True whether the progrees dialog is currently visible, otherwise false</returns>

        public bool isStarted() {
            // A bar that was cancelled through checkIsCanceled is already null here, so this also
            // reports false after a cancel.
            return m_bar != null ? true : false;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Sets the new progress text
        /// </summary>
        //--------------------------------------------------------------------------------
        public void setProgressText(string progressText) {
            if (m_bar != null) {
                m_bar.Update(progressText);
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Checks whether the cancel button was pressed
        /// </summary>
        /// <returns>True if the Cancel button was pressed, otherwise false</returns>
        //--------------------------------------------------------------------------------
        public bool checkIsCanceled() {
            // With no dialog open, callers are told to stop, as if the user had cancelled.
            if (m_bar == null) {
                return true;
            }
            if (m_bar.IsCancel()) {
                // The dialog is closed as soon as cancel is seen, so later calls keep returning
                // true through the null check.
                stop();
                return true;
            }
            return false;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Sets the new window owner. If it is null the owner will be the main window of Revit.
        /// </summary>
        //--------------------------------------------------------------------------------
        public void setOwner(System.Windows.Forms.IWin32Window owner) {
            // Takes effect only on the next start; an already open dialog keeps its owner.
            m_owner = owner;
        }
    }
}
