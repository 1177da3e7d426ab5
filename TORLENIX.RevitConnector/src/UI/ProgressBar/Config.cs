namespace TORLENIX.RevitConnector.UI.ProgressBar {
    //--------------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Defines the initial configuration of the process.
    /// </summary>
    //--------------------------------------------------------------------------------------------------------------------
    public class Config {
        /// <summary>
        /// Creates a default instance of the ConfigData class.
        /// </summary>
        public Config() {
            // Null title and message become empty strings through the getters, so both are empty
            // by default.
            title = String.Empty;
            message = String.Empty;
            canCancel = false;
            minValue = 0;
            maxValue = 0;
        }

        /// <summary>
        /// Creates a default instance of the ConfigData class.
        /// </summary>
        /// <param name="title">The window title of the process.</param>
        /// <param name="message">Detailed description of the process.</param>
        /// <param name="canCancel">This is boolean value that defines if the user will be able to cancel the process.</param>
        public Config(string title, string message, bool canCancel) {
            // A range of 0 to 0 marks an indeterminate run.
            this.title = title;
            this.message = message;
            this.canCancel = canCancel;
            this.minValue = 0;
            this.maxValue = 0;
        }

        /// <summary>
        /// Creates a default instance of the ConfigData class.
        /// </summary>
        /// <param name="title">The window title of the process.</param>
        /// <param name="message">Detailed description of the process.</param>
        /// <param name="canCancel">This is boolean value that defines if the user will be able to cancel the process.</param>
        /// <param name="minValue">The minimum value of the progress.</param>
        /// <param name="maxValue">The maximum value of the progress.</param>
        public Config(string title, string message, bool canCancel, int minValue, int maxValue) {
            // The range is not checked here; Data.SetData rejects minValue above maxValue.
            this.title = title;
            this.message = message;
            this.canCancel = canCancel;
            this.minValue = minValue;
            this.maxValue = maxValue;
        }


        /// <summary>
        /// The window title of the process.
        /// </summary>
        public string Title {
            set {
                title = value;
            }
            //---------------------------------------------------------------------
            get {
                // Never returns null, so the dialog can bind the title without a null check.
                return title == null ? String.Empty : title;
            }
        }

        //-----------------------------------------------------------------------------------
        /// <summary>
        /// Detailed description of the process.
        /// </summary>
        //-----------------------------------------------------------------------------------
        public string Message {
            set {
                message = value;
            }
            //---------------------------------------------------------------------
            get {
                // A null message is read as an empty string.
                return message == null ? String.Empty : message;
            }
        }

        //-----------------------------------------------------------------------------------
        /// <summary>
        /// This is boolean value that defines if the user will be able to cancel the process.
        /// </summary>
        //-----------------------------------------------------------------------------------
        public bool CanCancel {
            set {
                canCancel = value;
            }
            //---------------------------------------------------------------------
            get {
                return canCancel;
            }
        }

        //-----------------------------------------------------------------------------------
        /// <summary>
        /// The minimum value of the progress.
        /// </summary>
        //-----------------------------------------------------------------------------------
        public int MinValue {
            set {
                minValue = value;
            }
            //---------------------------------------------------------------------
            get {
                return minValue;
            }
        }

        //-----------------------------------------------------------------------------------
        /// <summary>
        /// The maximum value of the progress.
        /// </summary>
        //-----------------------------------------------------------------------------------
        public int MaxValue {
            set {
                maxValue = value;
            }
            //---------------------------------------------------------------------
            get {
                return maxValue;
            }
        }

        /// <summary>
        /// Plain fields with no locking; Config is handed to the dialog thread once, when Start
        /// begins.
        /// </summary>
        private string title;
        private string message;
        private bool canCancel;
        private int minValue;
        private int maxValue;
    }
}
