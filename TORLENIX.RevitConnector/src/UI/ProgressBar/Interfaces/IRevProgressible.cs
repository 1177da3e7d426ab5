using System;

namespace TORLENIX.RevitConnector.UI.ProgressBar.Interfaces
{
    /// <summary>
    /// Interface progress track of tasks.
    /// </summary>
    public interface IRevProgressible
    {
        /// <summary>
        /// Is raised when a step has been completed.
        /// </summary>
        event EventHandler<ProgressEventArgs> progressStepped;

        /// <summary>
        /// Is raised when the entire progress has been finished.
        /// </summary>
        event EventHandler<ProgressEventArgs> progressEnded;

        /// <summary>
        /// Is raised when the progression progress has been started.
        /// </summary>
        event EventHandler<ProgressEventArgs> progressStarted;

        /// <summary>
        /// Is raised when progress has been reseted.
        /// </summary>
        event EventHandler<ProgressEventArgs> progressReset;
    }
}
