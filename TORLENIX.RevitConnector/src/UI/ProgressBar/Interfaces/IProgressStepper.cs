namespace TORLENIX.RevitConnector.UI.ProgressBar.Interfaces
{
    /// <summary>
    /// Interface for progress track for single steps.
    /// </summary>
    public interface IProgressStepper
    {
        /// <summary>
        /// Increments the step and updates UI with <see cref="RevProgressible"/>
        /// </summary>
        void Step();
    }
}
