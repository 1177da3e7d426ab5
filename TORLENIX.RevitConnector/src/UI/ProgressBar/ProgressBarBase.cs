namespace TORLENIX.RevitConnector.UI.ProgressBar {
    //--------------------------------------------------------------------------------------------------------------------
    /// <summary>
    /// Base abstract class interface that allow the user to create the progress dialog.
    /// </summary>
    //--------------------------------------------------------------------------------------------------------------------  
    public abstract class ProgressBarBase : IDisposable {
        /// <summary>
        /// Constructor that takes the parent window argument.
        /// </summary>
        /// <param name="parentWnd">This is the window that this dialog should take as parent.</param>
        public ProgressBarBase(System.Windows.Forms.IWin32Window parentWnd) {
            // With no culture given, the dialog thread keeps its default UI culture.
            this.parentWnd = parentWnd;
            cultureInfo = null;
        }

        /// <summary>
        /// Custom constructor witch takes window and culture info arguments.
        /// </summary>
        /// <param name="parentWnd">This is the window that this dialog should take as parent.</param>
        /// <param name="cultureInfo">This is the culture info (the language) using with the current thread witch is using for create and managing the progress dialog.</param>
        public ProgressBarBase(System.Windows.Forms.IWin32Window parentWnd, System.Globalization.CultureInfo cultureInfo) {
            this.parentWnd = parentWnd;
            this.cultureInfo = cultureInfo;
        }


        /// <summary>
        /// Starts the process defined by the current instance of the ProgressBarBase class.
        /// This function creates the progress dialog and returns the control to the current thread. This is a non blocking function.
        /// Once this function is called the progress dialog is created so does not need to be created again when Update function is called.
        /// Exception InvalidOperationException is thrown when this function when it called more the once.
        /// </summary>
        /// <param name="title">The window title of the progress dialog.</param>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="minValue">The minimal value that could be.</param>
        /// <param name="maxValue">The maximum value that could be.</param>
        /// <param name="currentValue">The current value.</param>
        /// <param name="canCancel">If this is true the progress dialog will have a cancel button and if the user press this the IsCancel function will return true.</param>
        public void Start(string title, string message, int minValue, int maxValue, int currentValue, bool canCancel) {
            // One instance runs one dialog at a time; call Stop before starting again.
            if(thread != null) {
                throw new InvalidOperationException("Progress bar is already started");
            }

            Config config = new Config(title, message, canCancel, minValue, maxValue);

            // The dialog first shows the minimum value; the requested value is applied by Update
            // once the thread is up.
            data.SetData( config.Title, config.Message, config.MinValue, config.MinValue, config.MaxValue);
            data.SetShouldClose(false);
            data.SetIsCancel(false);

            // Cleared before the thread starts, so WaitOne below waits for this run's dialog and
            // not a signal from an earlier one.
            initCompleteEvent.Reset();

            thread = new System.Threading.Thread(ThreadFunc);
            // WPF and Windows Forms windows need a single-threaded apartment thread.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);

            if(cultureInfo != null) {
                thread.CurrentUICulture = cultureInfo;
            }

            // ThreadFunc is static, so the owner and settings are passed together as one
            // parameter.
            thread.Start(new KeyValuePair<ProgressBarBase, Config>( this, config));
            // Blocks until the subclass calls onDialogStarted; if ShowDialog returns without
            // calling it, this call never returns.
            initCompleteEvent.WaitOne();

            // Runs only once the dialog exists, so the first value is not set before the window is
            // shown.
            Update(currentValue);
        }

        //------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts the indeterminate process defined by the current instance of the ProgressBarBase class.
        /// This function creates the progress dialog and returns the control to the current thread. This is a non blocking function.
        /// Once this function is called the progress dialog is created so does not need to be created again when Update function is called.
        /// Exception System.InvalidOperationException is thrown when this function when it called more the once.
        /// </summary>
        /// <param name="title">The window title of the progress dialog.</param>
        /// <param name="message">Message that will be displayed close to the progress bar.</param>
        /// <param name="canCancel">If this is true the progress dialog will have a cancel button and if the user press this the IsCancel function will return true.</param>
        //------------------------------------------------------------------------------------------------------------   
        public void StartIndeterminate(string title, string message, bool canCancel) {
            // A range of 0 to 0 tells the dialog subclass there is no measurable progress.
            Start(title, message, 0, 0, 0, canCancel);
        }


        /// <summary>
        /// Call this function when the background process is finished and would like to close the dialog.
        /// </summary>
        public void Stop() {
            // Calling Stop more than once, or before Start, does nothing.
            if(thread == null) {
                return;
            }

            // The dialog thread is expected to poll ShouldClose and leave ShowDialog; Join blocks
            // until it does.
            data.SetShouldClose(true);
            thread.Join();

            // Cleared only after Join, so Start can be used again once the old thread has ended.
            thread = null;
        }

        /// <summary>
        /// This function can be from background process to refresh the values of the progress dialog when there is any need.
        /// There is no need to call this function if any of the Update function has been called.
        /// </summary>
        public void Update() {
            HandleMessages();
        }

        /// <summary>
        /// Updates the message on the progress dialog.
        /// </summary>
        /// <param name="message">The new message that will be displayed close to the progress bar.</param>
        public void Update(string message) {
            data.SetMessage(message);
            HandleMessages();
        }

        /// <summary>
        /// Updates the progress bar value.
        /// </summary>
        /// <param name="currentValue">The new progress. This value must be between minValue and maxValue.</param>
        public void Update(int currentValue) {
            data.SetCurrentValue(currentValue);
            HandleMessages();
        }

        /// <summary>
        /// Updates the message on the progress dialog and the progress bar value.
        /// </summary>
        /// <param name="currentValue">The new progress. This value must be between minValue and maxValue.</param>
        /// <param name="message">The new message that will be displayed close to the progress bar.</param>
        public void Update(int currentValue, string message) {
            data.SetData(message, currentValue);
            HandleMessages();
        }

        /// <summary>
        /// Updates the minimum and maximum values of the progress bar and the progress bar value.
        /// </summary>
        /// <param name="minValue">The new minimum value.</param>
        /// <param name="maxValue">The new maximum value.</param>
        /// <param name="currentValue">The new progress. This value must be between minValue and maxValue.</param>
        public void Update(int minValue, int maxValue, int currentValue) {
            data.SetData( currentValue, minValue, maxValue );
            HandleMessages();
        }

        /// <summary>
        /// Updates the minimum and maximum values of the progress bar, the progress bar value and message on the progress dialog.
        /// </summary>
        /// <param name="minValue">The new minimum value.</param>
        /// <param name="maxValue">The new maximum value.</param>
        /// <param name="currentValue">The new progress. This value must be between minValue and maxValue.</param>
        /// <param name="message">The new message that will be displayed close to the progress bar.</param>
        public void Update(int minValue, int maxValue, int currentValue, string message) {
            data.SetData(message, currentValue, minValue, maxValue);
            HandleMessages();
        }


        /// <summary>
        /// Updates the dialog window title.
        /// </summary>
        /// <param name="title">The new title of the window.</param>
        public void SetTitle(string title) {
            data.SetTitle(title);
            HandleMessages();
        }


        /// <summary>
        /// When is called it returns true when the user press the cancel button on the progress dialog or the progress dialog is closed.
        /// </summary>
        /// <returns></returns>
        public bool IsCancel() {
            // Messages are pumped first so that a click waiting on this thread's queue is handled
            // before the flag is read.
            HandleMessages();
            return data.GetIsCancel();
        }



        //-------------------------------------------------------------------------------------
        /// <summary>
        /// Thread function that shows the progress dialog.
        /// </summary>
        /// <param name="param"></param>
        //-------------------------------------------------------------------------------------
        protected static void ThreadFunc(object param) {
            // Returns quietly on bad input; the starting thread then waits on initCompleteEvent
            // forever.
            if(param == null) {
                return;
            }

            KeyValuePair<ProgressBarBase, Config> value = (KeyValuePair<ProgressBarBase, Config>)param;

            ProgressBarBase parent = value.Key;
            Config config = value.Value;

            if(parent == null) {
                return;
            }

            if(config == null) {
                return;
            }

            // Runs on the dialog thread and blocks it until the dialog closes; the callback
            // signals that it is up.
            parent.ShowDialog(parent.parentWnd, config, parent.data, parent.OnDialogStarted);
        }

        //-------------------------------------------------------------------------------------
        /// <summary>
        /// Called from thread
        /// </summary>
        /// <param name="param"></param>
        //-------------------------------------------------------------------------------------
        protected void OnDialogStarted(object param) {
            HandleDialogStarted(param);
        }

        //-------------------------------------------------------------------------------------
        /// <summary>
        /// Called by main thread, overrided in subclass
        /// </summary>
        //-------------------------------------------------------------------------------------
        protected virtual void HandleMessages() {
            // DoEvents runs on the calling thread, so handlers there, including ones that stop
            // this bar, can run inside any Update call.
            System.Windows.Forms.Application.DoEvents();
        }

        //-------------------------------------------------------------------------------------
        /// <summary>
        /// Called from thread, overrided in subclass
        /// </summary>
        /// <param name="param"></param>
        //-------------------------------------------------------------------------------------
        protected virtual void HandleDialogStarted(object param) {
            // Releases the thread blocked in Start; subclasses that override this must still set
            // the event.
            initCompleteEvent.Set();
        }

        /// <summary>
        /// Overrided in subclass
        /// Called from thread
        /// </summary>
        /// <param name="parentWnd"></param>
        /// <param name="config"></param>
        /// <param name="data"></param>
        /// <param name="onDialogStarted"></param>
        //-------------------------------------------------------------------------------------
        protected abstract void ShowDialog(System.Windows.Forms.IWin32Window parentWnd, Config config, Data data, Action<object> onDialogStarted);

        /// <summary>
        /// Implement the Dispose method of the IDisposable interface.
        /// </summary>
        //-------------------------------------------------------------------------------------
        public void Dispose() {
            Stop();
            initCompleteEvent.Close();
        }

        private System.Windows.Forms.IWin32Window parentWnd;
        private System.Globalization.CultureInfo cultureInfo;
        /// <summary>
        /// One shared state per instance, created once and used again across Start and Stop cycles.
        /// </summary>
        private Data data = new Data();
        private System.Threading.Thread thread = null;
        /// <summary>
        /// Manual reset: it stays set after Start returns until the next Start clears it.
        /// </summary>
        private System.Threading.ManualResetEvent initCompleteEvent = new System.Threading.ManualResetEvent(false);
    }
}
