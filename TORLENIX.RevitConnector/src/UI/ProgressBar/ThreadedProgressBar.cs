namespace TORLENIX.RevitConnector.UI.ProgressBar {
    /// <summary>
    /// Wraps the ProgressBar window in a thread with thread safe interface.
    /// It is automatically closed when the last operation is performed.
    /// </summary>
    public class ThreadedProgressBar : IDisposable {
        /// <summary>
        /// The window showing the status and progress (the service member).
        /// </summary>
        private ProgressBar m_bar;

        /// <summary>
        /// The end of progress range (the service member).
        /// </summary>
        private int m_endValue;

        /// <summary>
        /// The step in progress range (the service member).
        /// </summary>
        private int m_step;

        /// <summary>
        /// The current step in progress range (the service member).
        /// </summary>
        private int m_currentStep;

        /// <summary>
        /// Event source whose progress events drive the dialog; null when the parameterless
        /// constructor is used.
        /// </summary>
        private Interfaces.IRevProgressible m_progressible;
        private string m_headerText;

        /// <summary>
        /// The window owner.
        /// </summary>
        private System.Windows.Forms.IWin32Window m_owner;


        //--------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of class
        /// </summary>
        //--------------------------------------------------------------------------------
        public ThreadedProgressBar() {
            // With this constructor m_step is 0, so start must be called with a non-zero step
            // before step is used, otherwise the modulo divides by zero.
            m_bar = null;
            m_endValue = 0;
            m_step = 0;
            m_currentStep = 0;
            m_progressible = null;
            m_headerText = null;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Constructor of class
        /// </summary>
        /// <param name="progressible">The object whose actions are to be monitored with an object of this class.</param>
        /// <param name="header">Header text.</param>
        //--------------------------------------------------------------------------------
        public ThreadedProgressBar(Interfaces.IRevProgressible progressible, string header) {
            // The header is checked before any field is set or any event is subscribed, so a bad
            // header leaves no handlers attached.
            if (String.IsNullOrEmpty(header)) {
                throw new ArgumentException("Header can't be null or empty.", "header");
            }
            m_bar = null;
            m_endValue = 0;
            // A step of 1 redraws the dialog on every increment until onStart or onReset supplies
            // a value.
            m_step = 1;
            m_currentStep = 0;
            m_progressible = progressible;
            m_headerText = header;

            // From here on the progressible drives this object: start shows the dialog, each step
            // advances it, end closes it and reset changes its range.
            progressible.progressStarted += new EventHandler<ProgressEventArgs>(onStart);
            progressible.progressStepped += new EventHandler<ProgressEventArgs>(onProgress);
            progressible.progressEnded += new EventHandler<ProgressEventArgs>(onEnd);
            progressible.progressReset += new EventHandler<ProgressEventArgs>(onReset);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Implements the Dispose method of the IDisposable interface.
        /// </summary>
        //--------------------------------------------------------------------------------
        public void Dispose() {
            // The dialog is closed before unsubscribing, so an end event arriving in between finds
            // nothing to stop.
            stop();

            if (m_progressible != null) {
                // A new delegate for the same instance method compares equal, so these lines
                // remove the handlers added in the constructor.
                m_progressible.progressStarted -= new EventHandler<ProgressEventArgs>(onStart);
                m_progressible.progressStepped -= new EventHandler<ProgressEventArgs>(onProgress);
                m_progressible.progressEnded -= new EventHandler<ProgressEventArgs>(onEnd);
                m_progressible.progressReset -= new EventHandler<ProgressEventArgs>(onReset);
            }
        }

        /// <summary>
        /// Method to initialize and show the progress dialog (service method).
        /// </summary>
        /// <param name="startValue">The start point of the progress range.</param>
        /// <param name="endValue">The end point of the progress range.</param>
        /// <param name="step">The step along the progress range.</param>
        /// <param name="headerText">Header text.</param>
        /// <param name="progressText">Progress header information.</param>
        /// <param name="cancelButtonEnabled">Specify the cancel button should be enabled.</param>
        //--------------------------------------------------------------------------------
        public void start(int startValue, int endValue, int step, string headerText, string progressText, bool cancelButtonEnabled) {
            // Any dialog that is already open is closed first, and the step counter starts again
            // from startValue.
            stop();

            m_endValue = endValue;
            m_step = step;
            m_currentStep = startValue;
            // Without an owner set through setOwner, the dialog is parented to the Revit main
            // window.
            m_bar = new ProgressBar(m_owner ?? new Utils.Win32Handle(Utils.RevitUtils.GetRevitMainWindowHandle()));
            // The bar and m_currentStep both start at startValue.
            m_bar.Start(headerText, progressText, startValue, endValue, startValue, cancelButtonEnabled);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Stops and closes the progress dialog
        /// </summary>
        //--------------------------------------------------------------------------------
        public void stop() {
            if (m_bar != null) {
                m_bar.Stop();
                m_bar = null;
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Reset the progrees dialog to start values
        /// </summary>
        /// <param name="startValue">The start point of the progress range.</param>
        /// <param name="endValue">The end point of the progress range.</param>
        /// <param name="step">The step along the progress range.</param>
        /// <param name="progressText">Progress header information.</param>
        //--------------------------------------------------------------------------------
        public void reset(int startValue, int endValue, int step, string progressText) {
            // Reset is ignored while no dialog is shown, so the new range and step are lost until
            // the next start.
            if (m_bar != null) {
                m_bar.Update(startValue, endValue, startValue, progressText);
                m_currentStep = startValue;
                m_endValue = endValue;
                m_step = step;
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Handling for step event
        /// </summary>
        /// <param name="progressText">Progress header information.</param>
        /// <returns>True if success otherwise false</returns>
        //--------------------------------------------------------------------------------
        public bool step(string progressText) {
            // With no dialog there is nothing to cancel, so the caller is told to continue.
            if (m_bar == null) {
                return true;
            }

            // The counter goes up on every call, but the dialog is redrawn only on multiples of
            // m_step: with step 5, calls 5, 10 and 15 update it.
            ++m_currentStep;

            if (m_currentStep % m_step == 0) {
                if (progressText != null) {
                    m_bar.Update(m_currentStep, progressText);
                }
                else {
                    m_bar.Update(m_currentStep);
                }

                // Update pumps messages through DoEvents, which can run handlers that close this
                // bar, so it is checked again before use.
                if (m_bar == null) {
                    return true;
                }
                // Cancel is checked only on steps that redraw the dialog, so a press is noticed at
                // most m_step calls later.
                if (m_bar.IsCancel()) {
                    stop();
                    return false;
                }
            }
            return true;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Alternative handling for step event
        /// </summary>
        /// <returns>True if success otherwise false</returns>
        //--------------------------------------------------------------------------------
        public bool step() {
            return step(null);
        }

        /// <summary>
        /// Checks whether the progrees dialog is currently visible.
        /// </summary>
        /// <returns>True whether the progrees dialog is currently visible, otherwise false</returns>
        public bool isStarted() {
            return m_bar != null;
        }

        /// <summary>
        /// Checks whether the end of the progress range is reached or the dialog is closed.
        /// </summary>
        /// <returns>True if final</returns>
        public bool isFinalStep() {
            // A closed dialog also counts as final, so callers stop after a cancel.
            return m_currentStep >= m_endValue || m_bar == null;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Sets the new progress text
        /// </summary>
        /// <param name="progressText">The progress text</param>
        //--------------------------------------------------------------------------------
        public void setProgressText(string progressText) {
            if (m_bar != null) {
                m_bar.Update(progressText);
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Sets the window owner.
        /// </summary>
        /// <param name="owner">The owner.</param>
        //--------------------------------------------------------------------------------
        public void setOwner(System.Windows.Forms.IWin32Window owner) {
            m_owner = owner;
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Event handler for progressBar-end event
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="pArgs">event args</param>
        //--------------------------------------------------------------------------------
        private void onEnd(Object sender, ProgressEventArgs pArgs) {
            // The end event closes the dialog whatever the current step is.
            stop();
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Event handler for progressBar-progress event
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="pArgs">event args</param>
        //--------------------------------------------------------------------------------
        private void onProgress(Object sender, ProgressEventArgs pArgs) {
            // Events that arrive without a sender or arguments are ignored.
            if ((sender == null) || (pArgs == null)) {
                return;
            }
            bool shouldContinue = true;
            if (String.IsNullOrEmpty(pArgs.message)) {
                shouldContinue = step();
            }
            else {
                shouldContinue = step(pArgs.message);
            }
            if (shouldContinue == false) {
                // Cancellation is sent back through the event arguments for the raiser to read;
                // the dialog has already been closed by step.
                pArgs.cancelled = true;
                return;
            }

            // The dialog closes on its own once the count reaches maxCount, even if no end event
            // is raised.
            if (isFinalStep()) {
                stop();
            }
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Event handler for progressBar-start event
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="pArgs">event args</param>
        //--------------------------------------------------------------------------------
        private void onStart(Object sender, ProgressEventArgs pArgs) {
            if ((sender == null) || (pArgs == null)) {
                return;
            }
            // The cancel button is always enabled for event-driven runs; a null header becomes
            // empty.
            start(0, pArgs.maxCount, pArgs.step, m_headerText ?? string.Empty, pArgs.message, true);
        }

        //--------------------------------------------------------------------------------
        /// <summary>
        /// Event handler for progressBar-reset event
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="pArgs">event args</param>
        //--------------------------------------------------------------------------------
        private void onReset(Object sender, ProgressEventArgs pArgs) {
            if ((sender == null) || (pArgs == null)) {
                return;
            }
            // Reset always restarts the range at 0, and only while a dialog is shown.
            reset(0, pArgs.maxCount, pArgs.step, pArgs.message);
        }
    }
}
