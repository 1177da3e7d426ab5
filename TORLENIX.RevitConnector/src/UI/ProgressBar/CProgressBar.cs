/*
 * Turns a count of finished work items into whole steps of a delayed progress dialog: each call to
 * step adds one item, and every stepSize items advance the dialog by one step. The number of
 * dialog steps is the value range divided by stepSize, rounded up. A ProgressBarWithDelay is
 * started only when that number is greater than one; otherwise step does nothing and returns true.
 * Dispose stops the dialog, so the object belongs in a using block around the work loop.
 */
namespace TORLENIX.RevitConnector.UI.ProgressBar
{
    /**
     * @brief   Progress bar with an countable target count.
     *
     * @date    2020/08/02
     *
     */
    public class CProgressBar : System.IDisposable
    {
        /**
         * @brief   Constructor.
         *
         * @date    2020/08/02
         *
         * @param   startValue              Value the count starts from.
         * @param   endValue                Value the count ends to.
         * @param   stepSize                Count value that will be displayed on Step() method.
         * @param   headerText              Window caption on the dialog we use.
         * @param   progressText            The text of the progress bar.
         * @param   allowCancel             When this parameter is true, dialog displays a cancel button.
         * @param   delay                   The time to wait until the progress bar becomes visible (only after the time passes the progress bar will show)
         * @param   completenessThreshold   here the progress bar is allowed to complete (must by 0..100)
         */
        public CProgressBar(int startValue, int endValue, int stepSize, string headerText, string? progressText, bool allowCancel,
            int delay, int completenessThreshold)
        {
            m_progress = null;
            m_progressText = string.Empty;
            m_startValue = 0;
            m_endValue = 0;
            m_currentValue = 0;
            m_stepSize = 0;
            m_numSteps = 0;
            m_numStepsDone = 0;
            m_numStepsShown = 0;
            isCanceled = false;

            // validate user input
            if (startValue < 0)
            {
                throw new System.ArgumentException("startValue is invalid");
            }
            if (endValue < 0)
            {
                throw new System.ArgumentException("endValue is invalid");
            }
            if (startValue > endValue)
            {
                throw new System.ArgumentException("start/endValue are invalid");
            }
            if (stepSize <= 0)
            {
                throw new System.ArgumentException("stepSize is invalid");
            }
            if (delay < 0)
            {
                throw new System.ArgumentException("delay is invalid");
            }
            if (completenessThreshold < 0 || completenessThreshold > 100)
            {
                throw new System.ArgumentException("completenessThreshold is invalid.");
            }

            // A null progressText is kept as empty text.
            if (progressText != null)
            {
                m_progressText = progressText;
            }

            m_startValue = startValue;
            m_endValue = endValue;
            m_currentValue = startValue;
            m_stepSize = stepSize;

            // calc number of steps to present in the process bar
            int valueRange = endValue - startValue;
            // The division rounds up. Start 0, end 10 and stepSize 3 give 10 / 3 = 3, plus 1 for
            // the remainder, so 4 steps; end 9 would give exactly 3.
            m_numSteps = valueRange / stepSize + (valueRange % stepSize != 0 ? 1 : 0);
            m_numStepsDone = 0;
            m_numStepsShown = 0;

            // With one step or none there is nothing to show progress between, so no dialog is
            // created and m_progress stays null.
            if (m_numSteps > 1)
            {
                m_progress = new ProgressBarWithDelay();
                // The dialog counts from 0 to m_numSteps, not from startValue to endValue.
                m_progress.start(0, m_numSteps, headerText, progressText ?? string.Empty, allowCancel, delay, completenessThreshold);
            }
        }

        /**
         * @brief   Destructor.
         *
         * @date    2020/08/02
         */
        public void Dispose()
        {
            if (m_progress != null)
            {
                // Clearing the field after stopping turns a second Dispose into a no-op, and later
                // step calls into no-ops that return true.
                m_progress.stop();
                m_progress = null;
            }
        }

        /**
         * @brief   Increases the progress bar by the stepSize (defined at constructor) and displays the current status.
         *
         * @date    2020/08/02
         *
         * @param   addStats    When this parameter is true, dialog displays the progress-step multiplier after its proceeded.
         */
        public bool step(bool addStats)
        {
            if (m_progress == null)
            {
                return true;
            }

            // calculate next step to display
            m_currentValue++;
            // This is integer division. Starting from 0 with stepSize 3, the third call makes
            // m_currentValue 3 and m_numStepsDone 1, while the first two calls leave it at 0.
            m_numStepsDone = (m_currentValue - m_startValue) / m_stepSize;

            // go forward in the progressbar up to the current count
            if (m_numStepsDone > m_numStepsShown)
            {
                // Append step values if addStats is true
                string stepValue = m_progressText;
                if (addStats) 
                {
                    // m_progressText is used as a format string whose {0} receives the counts, for
                    // example " 3 / 10"; text without a {0} is shown unchanged.
                    stepValue = string.Format(m_progressText, " " + m_currentValue.ToString() + " / " + m_endValue.ToString());
                }
                // The loop catches up one dialog step at a time. A false result from
                // ProgressBarWithDelay.step stops the loop and is returned to the caller, leaving
                // m_numStepsShown at the last step that succeeded.
                while (m_numStepsShown < m_numStepsDone)
                {
                    if (!m_progress.step(stepValue))
                    {
                        return false;
                    }
                    m_numStepsShown++;
                }
            }

            return true;
        }

        /// <summary>
        /// This class sets it only to its initial false; CProgressBarStep sets it to true when a
        /// step returns false.
        /// </summary>
        public bool isCanceled { get; set; }

        protected ProgressBarWithDelay? m_progress;
        protected string m_progressText;
        protected int m_startValue;
        protected int m_endValue;
        protected int m_currentValue;
        protected int m_stepSize;
        protected int m_numSteps;
        protected int m_numStepsDone;
        protected int m_numStepsShown;
    }
}
