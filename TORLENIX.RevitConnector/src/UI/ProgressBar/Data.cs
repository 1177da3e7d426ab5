using System.Threading;

namespace TORLENIX.RevitConnector.UI.ProgressBar
{
    /// <summary>
    /// This class contains the data that is shared between the main thread and thread process.
    /// </summary>
    public class Data
    {
        /// <summary>
        /// Custom constructor of the Data class
        /// </summary>
        public Data()
        {
            // Both parts are always non-null, so the setters never need to clone null.
            dataIn =  new DataIn();
            dataOut = new DataOut();

        }

        /// <summary>
        /// This instance is read only on the main thread and should be read write only by the user thread.
        /// </summary>
        public DataIn DataIn
        {
            get
            {
                // Volatile read, so the other thread sees the most recently published snapshot.
                return Volatile.Read(ref dataIn);
            }
            set
            {
                // Publishes the whole snapshot at once; readers see either the old object or the
                // new one, never a mix.
                Volatile.Write(ref dataIn, value);
            }
        }

        /// <summary>
        /// This instance is read write only by the thread and read only by the main thread.
        /// </summary>
        public DataOut DataOut
        {
            get
            {
                // Volatile read of the snapshot the dialog thread publishes.
                return Volatile.Read(ref dataOut);
            }
            set
            {
                // Volatile write so the main thread sees the new flags.
                Volatile.Write(ref dataOut, value);
            }
        }



        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="title">The window title of the progress dialog.</param>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="current">The current value.</param>
        /// <param name="minValue">The minimal value that could be.</param>
        /// <param name="maxValue">The maximum value that could be.</param>
        public void SetData(string title, string message, int current, int minValue, int maxValue)
        {
            // Checked before cloning, so a bad range leaves the current data unchanged.
            if (minValue > maxValue)
            {
                throw new System.ArgumentException("Invalid range value (minValue, maxValue)");
            }

            // Copy, change, publish. Two writers calling at once can lose one update, because each
            // clones the same old snapshot.
            DataIn dataInClone = this.DataIn.Clone();

            dataInClone.Title = title;
            dataInClone.Message = message;
            dataInClone.Current = current;
            dataInClone.MinValue = minValue;
            dataInClone.MaxValue = maxValue;

            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="title">The window title of the progress dialog.</param>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="current">The current value.</param>
        public void SetData(string title, string message, int current)
        {
            // This overload keeps the existing range and does not check current against it.
            DataIn dataInClone = this.DataIn.Clone();

            dataInClone.Title = title;
            dataInClone.Message = message;
            dataInClone.Current = current;

            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="current">The current value.</param>
        public void SetData(string message, int current)
        {
            // Title and range are left as they are.
            DataIn dataInClone = this.DataIn.Clone();

            dataInClone.Message = message;
            dataInClone.Current = current;

            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="current">The current value.</param>
        /// <param name="minValue">The minimal value that could be.</param>
        /// <param name="maxValue">The maximum value that could be.</param>
        public void SetData(int current, int minValue, int maxValue)
        {
            // Rejects a reversed range but not a current value outside it.
            if (minValue > maxValue)
            {
                throw new System.ArgumentException("Invalid range value (minValue, maxValue)");
            }

            DataIn dataInClone = this.DataIn.Clone();

            dataInClone.Current = current;
            dataInClone.MinValue = minValue;
            dataInClone.MaxValue = maxValue;

            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="current">The current value.</param>
        /// <param name="minValue">The minimal value that could be.</param>
        /// <param name="maxValue">The maximum value that could be.</param>
        public void SetData(string message, int current, int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new System.ArgumentException("Invalid range value (minValue, maxValue)");
            }

            // Used by reset; replaces the range and message in a single publish.
            DataIn dataInClone = this.DataIn.Clone();

            dataInClone.Message = message;
            dataInClone.Current = current;
            dataInClone.MinValue = minValue;
            dataInClone.MaxValue = maxValue;

            this.DataIn = dataInClone;
        }


        /// <summary>
        /// Sets the title
        /// </summary>
        /// <param name="value">The new title</param>
        public void SetTitle(string value)
        {
            DataIn dataInClone = this.DataIn.Clone();
            dataInClone.Title = value;
            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the message
        /// </summary>
        /// <param name="value">The new message</param>
        public void SetMessage(string value)
        {
            DataIn dataInClone = this.DataIn.Clone();
            dataInClone.Message = value;
            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the current value
        /// </summary>
        /// <param name="value">The new current value</param>
        public void SetCurrentValue(int value)
        {
            DataIn dataInClone = this.DataIn.Clone();
            dataInClone.Current = value;
            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the flag should close
        /// </summary>
        /// <param name="value">The new flag value</param>
        public void SetShouldClose(bool value)
        {
            // ShouldClose lives in the input snapshot, so closing goes the same way as every other
            // main-thread change.
            DataIn dataInClone = this.DataIn.Clone();
            dataInClone.ShouldClose = value;
            this.DataIn = dataInClone;
        }

        /// <summary>
        /// Sets the flag is cancel
        /// </summary>
        /// <param name="value">The new flag value</param>
        public void SetIsCancel(bool value)
        {
            // Cancel is written to the output snapshot, by the dialog thread or by Start to clear
            // it.
            DataOut dataOutClone = this.DataOut.Clone();
            dataOutClone.IsCancel = value;
            this.DataOut = dataOutClone;
        }

        /// <summary>
        /// Sets the flag is closed
        /// </summary>
        /// <param name="value">The new flag value</param>
        public void SetIsClosed(bool value)
        {
            DataOut dataOutClone = this.DataOut.Clone();
            dataOutClone.IsClosed = value;
            this.DataOut = dataOutClone;
        }




        /// <summary>
        /// Gets the title
        /// </summary>
        public string GetTitle()
        {
            // Each getter reads the current snapshot, so two calls in a row can come from
            // different snapshots.
            return this.DataIn.Title;
        }

        /// <summary>
        /// Gets the message
        /// </summary>
        public string GetMessage()
        {
            return this.DataIn.Message;
        }

        /// <summary>
        /// Gets the current value
        /// </summary>
        public int GetCurrentValue()
        {
            return this.DataIn.Current;
        }

        /// <summary>
        /// Gets the minimum value of the range
        /// </summary>
        public int GetMinValue()
        {
            return this.DataIn.MinValue;
        }

        /// <summary>
        /// Gets the maximum value of the range
        /// </summary>
        public int GetMaxValue()
        {
            return this.DataIn.MaxValue;
        }

        /// <summary>
        /// Gets the flag should close value
        /// </summary>
        public bool GetShouldClose()
        {
            return this.DataIn.ShouldClose;
        }

        /// <summary>
        /// Gets the flag is cancel value
        /// </summary>
        public bool GetIsCancel()
        {
            // Reads the latest published output; IsCancel calls this after pumping messages.
            return this.DataOut.IsCancel;
        }

        /// <summary>
        /// Gets the flag is closed value
        /// </summary>
        public bool GetIsClosed()
        {
            return this.DataOut.IsClosed;
        }

        private DataIn dataIn;
        private DataOut dataOut; 

    
       
    }
}
