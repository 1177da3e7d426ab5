/*
 * Carries data for progress events; handlers read maxCount, step and message and set cancelled to
 * stop.
 */
namespace TORLENIX.RevitConnector.UI.ProgressBar {
    public class ProgressEventArgs : EventArgs {
        public ProgressEventArgs() {
            message = String.Empty;
            // A step of 1 makes every stepped event refresh the bar.
            step = 1;
        }
        public string message { get; set; }
        public bool cancelled { get; set; }
        public int maxCount { get; set; }
        public int progress { get; set; }
        public int step { get; set; }
    }
}
