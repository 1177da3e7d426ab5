/*
 * Ties the lifetime of a respondent to a using block. Disposing the scope marks it as closing and
 * then disposes the respondent, either at once or after a delay.
 */
using BelviLix.Authentication.Internal.Interfaces;
using System;
using System.Threading.Tasks;

namespace BelviLix.Authentication.Internal.Utils
{
    /// <summary>
    /// Using scope
    /// </summary>
    /// <example>
    /// using (var win = new BrowserResponseScope(browser)) { ... }
    /// </example>
#pragma warning disable RCS1037 // Remove trailing whitespace.
    internal class BrowserResponseScope : IDisposable
#pragma warning restore RCS1037 // Remove trailing whitespace.
    {
        /// <summary>
        /// A value of zero or less makes Dispose close the respondent synchronously.
        /// </summary>
        private int _disposeDelayMs;


        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="respondent">The active browser window</param>
        /// <param name="disposeDelayMs">Close delay in milliseconds</param>
        /// <exception>Argument null for invalid parameter</exception>
        public BrowserResponseScope(IRespondent respondent, int disposeDelayMs = 0)
        {
            if (respondent == null)
                throw new ArgumentNullException(nameof(respondent));

            _disposeDelayMs = disposeDelayMs;

            IsAlive = true;
            IsDispoing = false;
            Respondent = respondent;
        }


        /// <summary>
        /// Gets the active browser window
        /// </summary>
        public IRespondent Respondent { get; }


        /// <summary>
        /// True while the window is active
        /// </summary>
        public bool IsAlive { get; private set; }


        /// <summary>
        /// True while the window is closing
        /// </summary>
        public bool IsDispoing { get; private set; }


        /// <summary>
        /// Dispose, close the window
        /// </summary>
        public void Dispose()
        {
            IsDispoing = true;

            if (_disposeDelayMs > 0)
            {
                // The delayed Close runs on the synchronization context of the thread that calls
                // Dispose; when that thread has no context it runs on the default scheduler.
                var scope = System.Threading.SynchronizationContext.Current != null
                    ? TaskScheduler.FromCurrentSynchronizationContext()
                    : TaskScheduler.Default;
#pragma warning disable RCS1046 // Asynchronous method name should end with 'Async'.
                // Dispose returns before the delay ends, so for that time IsDispoing is already
                // true while IsAlive is still true.
                Task.Delay(_disposeDelayMs)
#pragma warning restore RCS1046 // Asynchronous method name should end with 'Async'.
#pragma warning disable RCS1163 // Unused parameter.
                    .ContinueWith(t => Close(), scope);
#pragma warning restore RCS1163 // Unused parameter.
            }
            else
            {
                Close();
            }
        }


        private void Close()
        {
            // IsAlive turns false before the respondent is disposed, and IsDispoing is never
            // reset.
            IsAlive = false;
            Respondent?.Dispose();
        }
    }
}
