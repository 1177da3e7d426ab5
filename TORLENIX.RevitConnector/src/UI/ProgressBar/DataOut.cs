namespace TORLENIX.RevitConnector.UI.ProgressBar {
    /// <summary>
    /// The instatnce of the class is read and write only by the thread and read only by the main thread.
    /// </summary>
    public class DataOut {
        /// <summary>
        /// Create a default instance of the DataOut class.
        /// </summary>
        public DataOut() {
            // Starts with no cancel and no close reported.
            isCancel = false;
            isClosed = false;
        }

        /// <summary>
        /// When is called it returns true when the user press the cancel button on the progress dialog or the progress dialog is closed.
        /// </summary>
        public bool IsCancel {
            set {
                isCancel = value;
            }
            //---------------------------------------------------------------------
            get {
                return isCancel;
            }
        }

        /// <summary>
        /// When is called it returns true when the progress dialog is closed.
        /// </summary>
        public bool IsClosed {
            set {
                isClosed = value;
            }
            //---------------------------------------------------------------------
            get {
                return isClosed;
            }
        }


        /// <summary>
        /// Creates a copy of the DataOut instance.
        /// </summary>
        public DataOut Clone() {
            // Copied field by field; Data changes only the copy and then swaps it in.
            DataOut data = new DataOut();
            data.isCancel = this.isCancel;
            data.isClosed = this.isClosed;
            return data;
        }

        private bool isCancel;
        private bool isClosed;
    }
}
