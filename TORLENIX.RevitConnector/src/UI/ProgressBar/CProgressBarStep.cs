/*
 * Advances a shared CProgressBar by one item on disposal, so a using block around each work item
 * counts that item even when the item exits early or throws.
 */
using System;

namespace TORLENIX.RevitConnector.UI.ProgressBar
{
    /**
     * @brief   Advances a CProgressBar by one step
     *
     * The step is taken when the object is disposed.
     */
    internal class CProgressBarStep : System.IDisposable
    {
        /**
         * @brief   Constructor.
         *
         * @date    2020/08/02
         *
         * @param   progress    Reference to CProgressBar.
         */
        public CProgressBarStep(CProgressBar progress)
        {
            m_progress = progress;
            m_addStats = false;
        }
        /**
         * @brief   Constructor.
         *
         * @date    2020/08/02
         *
         * @param   progress    Reference to CProgressBar.
         * @param   addStats    Add valuable stats to progress bar presentation.
         */
        public CProgressBarStep(CProgressBar progress, bool addStats)
        {
            m_progress = progress;
            m_addStats = addStats;
        }
        /**
         * @brief   Increment the step when the object is disposed.
         *
         * @date    2020/08/02
         */
        public void Dispose()
        {
            // A null CProgressBar makes disposal do nothing.
            if (m_progress != null)
            {
                // A false result from step is recorded on the shared CProgressBar as isCanceled,
                // where the loop's caller can check it after each item.
                if (!m_progress.step(m_addStats))
                {
                    m_progress.isCanceled = true;
                }
            }
        }

        protected CProgressBar? m_progress;
        protected bool m_addStats;
    }
}
