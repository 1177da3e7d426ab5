using Interfaces = TORLENIX.RevitConnector.UI.ProgressBar.Interfaces;

namespace TORLENIX.RevitConnector.UI.ProgressBar {
    /// <summary>
    /// This class displays the progress bar(class ThreadedProgressBar) after a specified delay
    /// </summary>
    public class ProgressBarWithDelay : Interfaces.IProgressStepper, IDisposable {
        /// <summary>
        /// Progress bar(service field)
        /// </summary>
        protected ThreadedProgressBar m_progressBar;

        /// <summary>
        /// Delay for displaying progress bar(service field)
        /// </summary>
        protected int m_delay;

        /// <summary>
        /// Value of work completeness in percent for displaying progress bar(service field)
        /// </summary>
        protected int m_completenessThreshold;

        /// <summary>
        /// The start point of the progress range
        /// </summary>
        protected int m_startValue;

        /// <summary>
        /// The end point of the progress range
        /// </summary>
        protected int m_endValue;

        /// <summary>
        /// The current point of the progress range(service field)
        /// </summary>
        protected int m_currentValue;

        /// <summary>
        /// Header text
        /// </summary>
        protected string m_headerText;

        /// <summary>
        /// Progress header information.
        /// </summary>
        protected string m_progressText;

        /// <summary>
        /// Specify the cancel button should be enabled.
        /// </summary>
        protected bool m_allowCancel;

        /// <summary>
        /// Whether progress is happening(service field)
        /// </summary>
        protected bool m_inProgress;

        /// <summary>
        /// Start time(service field)
        /// </summary>
        protected DateTime m_startTime;

        /// <summary>
        /// Owner window. If it is null the owner will be the main window of Revit.
        /// </summary>
        protected System.Windows.Forms.IWin32Window m_owner;


        //--------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of class
        /// </summary>
        //--------------------------------------------------------------------------------
        public ProgressBarWithDelay() {
            // Until start is called, m_inProgress is false and step, stop and checkDelay all
            // throw.
            m_progressBar = null;
            m_delay = 0;
            m_completenessThreshold = 0;
            m_startValue = 0;
            m_endValue = 0;
            m_currentValue = 0;
            m_headerText = String.Empty;
            m_progressText = String.Empty;
            m_allowCancel = false;
            m_inProgress = false;
            m_startTime = DateTime.Now;
        }


        //--------------------------------------------------------------------------------
        /// <summary>
        /// Implements the Dispose method of the IDisposable interface.
        /// </summary>
        //--------------------------------------------------------------------------------
        public void Dispose() {
            // Dispose stops an open ThreadedProgressBar dialog before dropping the reference.
            if (m_progressBar != null) {
                m_progressBar.stop();
            }
            reset();
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Creating a monitor object and initializing the monitoring process. Start without delay in displaying the progress bar
        /// </summary>
        /// <param name="startValue">The start point of the progress range.(Min value in progress bar)</param>
        /// <param name="endValue">The end point of the progress range.(Max value in progress bar)</param>
        /// <param name="headerText">Header text.</param>
        /// <param name="progressText">Progress header information.</param>
        /// <param name="allowCancel">Specify the cancel button should be enabled.</param>
        //--------------------------------------------------------------------------------
        public void start(int startValue, int endValue, string headerText, string progressText, bool allowCancel) {
            // With delay 0 and threshold 0, checkDelay shows the dialog on the first step.
            start(startValue, endValue, headerText, progressText, allowCancel, 0, 0);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        ///  Creating a monitor object and initializing the monitoring process. Based on the delay in displaying the progress bar
        /// </summary>
        /// <param name="startValue">The start point of the progress range.(Min value in progress bar)</param>
        /// <param name="endValue">The end point of the progress range.(Max value in progress bar)</param>
        /// <param name="headerText">Header text.</param>
        /// <param name="progressText">Progress header information.</param>
        /// <param name="allowCancel">Specify the cancel button should be enabled.</param>
        /// <param name="delay">Delay for displaying progress bar(seconds)</param>
        /// <param name="completenessThreshold">Value of work completeness in percent for displaying progress bar</param>
        //--------------------------------------------------------------------------------
        public void start(int startValue, int endValue, string headerText, string progressText, bool allowCancel, int delay, int completenessThreshold) {
            // Range checks run before reset, so an invalid call leaves the previous run untouched.
            if (startValue < 0) {
                throw new System.ArgumentException("startValue is invalid.");
            }

            if (endValue < 0) {
                throw new System.ArgumentException("endValue is invalid.");
            }

            if (startValue > endValue) {
                throw new System.ArgumentException("endValue is invalid.");
            }

            if (delay < 0) {
                throw new System.ArgumentException("delay is invalid.");
            }

            if (completenessThreshold < 0 || completenessThreshold > 100) {
                throw new System.ArgumentException("completenessThreshold is invalid.");
            }

            // A previous run's bar is dropped without being stopped, so callers should call stop
            // first.
            reset();

            m_startValue = startValue;
            m_endValue = endValue;
            m_headerText = String.IsNullOrEmpty(headerText) ? String.Empty : headerText;
            m_progressText = String.IsNullOrEmpty(progressText) ? String.Empty : progressText;
            m_allowCancel = allowCancel;
            m_delay = delay;
            m_completenessThreshold = completenessThreshold;

            // The delay is counted from this moment, not from construction.
            m_startTime = DateTime.Now;
            m_currentValue = m_startValue;
            m_inProgress = true;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Increment progress bar
        /// </summary>
        /// <returns>False if the operation was cancelled, otherwise true</returns>
        //--------------------------------------------------------------------------------
        public bool step() {
            if (!m_inProgress) {
                throw new System.InvalidOperationException("init must be called before step");
            }

            // The value is counted even while the dialog is hidden, so the delay and threshold
            // checks see real progress.
            ++m_currentValue;

            checkDelay();

            // Before the dialog appears, every step reports that the run goes on and cannot be
            // cancelled.
            if (m_progressBar == null) {
                return true;
            }

            return m_progressBar.step();
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Increment progress bar and set progress text
        /// </summary>
        /// <param name="text">Progress header information</param>
        /// <returns>False if the operation was cancelled, otherwise true</returns>
        //--------------------------------------------------------------------------------
        public bool step(string text) {
            if (!m_inProgress) {
                throw new System.InvalidOperationException("init must be called before step");
            }

            ++m_currentValue;

            checkDelay();

            if (m_progressBar == null) {
                return true;
            }

            return m_progressBar.step(text);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Implement the <see cref="Interfaces.IProgressStepper.Step"/> interface method.
        /// Increment progress bar
        /// </summary>
        //--------------------------------------------------------------------------------
        public virtual void Step() {
            step();
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Completion of work
        /// </summary>
        //--------------------------------------------------------------------------------
        public void stop() {
            // Calling stop before start throws, unlike the other progress classes where stop does
            // nothing.
            if (!m_inProgress) {
                throw new System.InvalidOperationException("init must be called before stop");
            }

            if (m_progressBar != null) {
                m_progressBar.stop();
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Sets the window owner for the progress bar(task dialog show).
        /// If it is null the owner will be the main window of Revit.
        /// </summary>
        //--------------------------------------------------------------------------------
        public void setOwner(System.Windows.Forms.IWin32Window owner) {
            m_owner = owner;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// The initial value of the private members
        /// </summary>
        //--------------------------------------------------------------------------------
        protected void reset() {
            // The bar is only dropped, not stopped.
            if (m_progressBar != null) {
                m_progressBar = null;
            }

            m_inProgress = false;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Check whether to start displaying the progress bar
        /// </summary>
        //--------------------------------------------------------------------------------
        protected void checkDelay() {
            if (!m_inProgress) {
                throw new System.InvalidOperationException("init must be called before checkDelay");
            }

            // The dialog is created at most once per run.
            if (m_progressBar != null)
                return;

            // If the work is already at or past the threshold when checked, the dialog is never
            // shown: with threshold 50 and range 0 to 100, reaching 50 before the delay ends means
            // no dialog.
            if (m_completenessThreshold != 0) {
                if (completeness() >= m_completenessThreshold)
                    return;
            }

            // Both conditions must hold: below the threshold and past the delay. A value of 0
            // turns either check off.
            if (m_delay != 0) {
                TimeSpan ts = DateTime.Now - m_startTime;
                if (ts.TotalSeconds < m_delay)
                    return;
            }

            m_progressBar = new ThreadedProgressBar();
            if (m_owner != null) {
                m_progressBar.setOwner(m_owner);
            }

            // The dialog covers only the remaining steps. With range 0 to 100 shown at 30, it runs
            // from 0 to 70 with step 1.
            m_progressBar.start(0, (m_endValue - m_currentValue), 1, m_headerText, m_progressText, m_allowCancel);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Calculate the percentage of completion
        /// </summary>
        /// <returns>Percentage of completion</returns>
        //--------------------------------------------------------------------------------
        protected int completeness() {
            // Returns a value from 0 to 100; the early returns also keep total from being zero.
            if (m_currentValue <= m_startValue)
                return 0;

            if (m_currentValue >= m_endValue)
                return 100;

            int current = m_currentValue - m_startValue;
            int total = m_endValue - m_startValue;
            // The result is truncated, not rounded: 2 of 3 gives 66.
            return (int)(((double)current / total) * 100);
        }
    }
}
