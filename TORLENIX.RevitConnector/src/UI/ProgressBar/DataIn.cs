using System;

namespace TORLENIX.RevitConnector.UI.ProgressBar {
    /// <summary>
    /// The instatnce of this class is read-only in the ProgressBar.cs and read-write by the user.
    /// </summary>
    public class DataIn {
        /// <summary>
        /// Create a default instance of the DataIn class.
        /// </summary>
        public DataIn() {
            title = String.Empty;
            message = String.Empty;
            current = 0;
            minValue = 0;
            maxValue = 0;
            // A new instance never asks the dialog to close.
            shouldClose = false;
        }

        /// <summary>
        /// Create a default instance of the DataIn class.
        /// </summary>
        /// <param name="title">The window title of the progress dialog.</param>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="current">The current value.</param>
        /// <param name="minValue">The minimal value that could be.</param>
        /// <param name="maxValue">The maximum value that could be.</param>
        public DataIn(string title, string message, int current, int minValue, int maxValue) {
            this.title = title;
            this.message = message;
            this.current = current;
            this.minValue = minValue;
            this.maxValue = maxValue;
            // Always false here; Clone copies the flag by hand.
            this.shouldClose = false;
        }


        /// <summary>
        /// The window title of the progress dialog.
        /// </summary>
        public string Title {
            set {
                title = value;
            }
            //-----------------------------------------------------------
            get {
                // Never returns null, so readers need no null check.
                return title == null ? String.Empty : title;
            }
        }

        /// <summary>
        /// Message that will be displayed close to the progress bar.
        /// </summary>
        public string Message {
            set {
                message = value;
            }
            //-----------------------------------------------------------
            get {
                // A null message is read as an empty string.
                return message == null ? String.Empty : message;
            }
        }

        /// <summary>
        /// The current value.
        /// </summary>
        public int Current {
            set {
                // Not checked against MinValue or MaxValue.
                current = value;
            }
            //-----------------------------------------------------------
            get {
                return current;
            }
        }

        /// <summary>
        /// The minimal value that could be.
        /// </summary>
        public int MinValue {
            set {
                minValue = value;
            }
            //-----------------------------------------------------------
            get {
                return minValue;
            }
        }

        /// <summary>
        /// The maximum value that could be.
        /// </summary>
        public int MaxValue {
            set {
                maxValue = value;
            }
            //-----------------------------------------------------------
            get {
                return maxValue;
            }
        }

        /// <summary>
        /// This boolean value is read only and when it is true the progress dialog must be closed.
        /// </summary>
        public bool ShouldClose {
            // Set by the main thread through Data.SetShouldClose; the dialog thread reads it to
            // know when to close.
            set {
                shouldClose = value;
            }
            //-----------------------------------------------------------
            get {
                return shouldClose;
            }
        }


        /// <summary>
        /// Creates a copy of the current instance of the DataIn class.
        /// </summary>
        public DataIn Clone() {
            // Data changes a clone and then publishes the whole object, so a reader never sees a
            // half-updated instance.
            DataIn data = new DataIn(this.title, this.message, this.current, this.minValue, this.maxValue);
            // Set separately because the constructor always clears this flag.
            data.shouldClose = this.shouldClose;
            return data;
        }

        private string title;
        private string message;
        private int current;
        private int minValue;
        private int maxValue;
        private bool shouldClose;
    }
}
