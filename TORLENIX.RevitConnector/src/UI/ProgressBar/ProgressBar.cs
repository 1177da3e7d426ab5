/*
 * Shows a Windows Forms progress dialog modally and keeps it in step with shared state polled on a
 * timer. ProgressBar creates a ProgressBarDlg, hands it the cancel-button text, and must call Init
 * before ShowDialog, because Init builds the controls and starts the timer that UpdateDialog and
 * the start callback rely on. While the dialog runs, a 100 ms timer on the UI thread copies the
 * title, message and range from Data into the controls. The timer also calls onDialogStarted once,
 * on its first tick, and closes the dialog once Data reports that it should close. Cancelling and
 * closing are reported back through Data's flags.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Windows.Interop;

namespace TORLENIX.RevitConnector.UI.ProgressBar
{
    /// <summary>
    /// An implementation class of the non-modal progress bar dialog
    /// </summary>
    public class ProgressBar : ProgressBarBase
    {
        /// <summary>
        /// A constructor of this class
        /// </summary>
        /// <param name="parentWnd">A parent window of progress bar dialog</param>
        public ProgressBar(System.Windows.Forms.IWin32Window parentWnd)
            : base(parentWnd)
        {
        }

        /// <summary>
        /// A constructor of this class
        /// </summary>
        /// <param name="parentWnd">A parent window of progress bar dialog</param>
        /// <param name="cultureInfo">Culture info for the thread that shows this progress bar dialog</param>
        public ProgressBar(System.Windows.Forms.IWin32Window parentWnd, CultureInfo cultureInfo)
            : base(parentWnd, cultureInfo)
        {
        }

        /// <summary>
        /// Text for cancel button
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string CancelButtonText
        {
            get { return cancelButtonText; }
            set { cancelButtonText = value; }
        }
        /// <summary>
        /// This stays null unless set. Each dialog created by ShowDialog copies it, and InitDialog
        /// then falls back to "Cancel".
        /// </summary>
        private string cancelButtonText;

        /// <summary>
        /// Show this non-modal progress bar dialog
        /// </summary>
        /// <param name="parentWnd">Parent window</param>
        /// <param name="config">Instance of Config class that is input to the dialog</param>
        /// <param name="data">Instance of Data class that is input and output to the dialog. 
        /// This object is used as an communication medium between the dialog and an invoker of the dialog</param>
        /// <param name="onDialogStarted">Callback method that is executed when the dialog is shown.
        /// Generally the method is used to start a next dialog-related task</param>
        protected override void ShowDialog(System.Windows.Forms.IWin32Window parentWnd, Config config, Data data, Action<object> onDialogStarted)
        {
            // The constructor rejects null arguments and a config whose minimum exceeds its
            // maximum, so those errors surface here before any window exists.
            using (ProgressBarDlg dlg = new ProgressBarDlg(config, data, onDialogStarted))
            {
                // This must be set before Init, because InitDialog reads the text only once, when it
                // creates the button.
                dlg.CancelButtonText = CancelButtonText;

                dlg.Init();
                // The call blocks until the dialog closes. Meanwhile, the timer drives the updates and
                // fires onDialogStarted on its first tick.
                dlg.ShowDialog(parentWnd);
            }
        }        
    }

    /// <summary>
    /// A dialog class that is used by ProgressBar class
    /// </summary>
    public class ProgressBarDlg : Form
    {
        /// <summary>
        /// A constructor of this class
        /// </summary>
        /// <param name="config">Instance of Config class that is input to the dialog</param>
        /// <param name="data">Instance of Data class that is input and output to the dialog. 
        /// This object is used as an communication medium between the dialog and an invoker of the dialog</param>
        /// <param name="onDialogStarted">Callback method that is executed when the dialog is shown</param>
        public ProgressBarDlg(Config config, Data data, Action<object> onDialogStarted)
        {
            if (config == null)
            {
                throw new ArgumentException("config is null");
            }
            if (data == null)
            {
                throw new ArgumentException("data is null");
            }
            if (onDialogStarted == null)
            {
                throw new ArgumentException("onDialogStarted is null");
            }
            // Equal minimum and maximum values are allowed; they make the bar indeterminate, as
            // decided by IsIndeterminate.
            if (config.MinValue > config.MaxValue)
            {
                throw new ArgumentException("Invalid range (min value, max value)");
            }

            this.config = config;
            this.data = data;
            this.onDialogStarted = onDialogStarted;

            // This is cleared here so the first timer tick knows that onDialogStarted still has to
            // run.
            initDone = false;
        }

        /// <summary>
        /// Text for cancel button
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]        
        public string CancelButtonText
        {
            get { return cancelButtonText; }
            set { cancelButtonText = value; }
        }
        private string cancelButtonText;

        /// <summary>
        /// [Override property] Parameters to create this dialog
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;

                // This extended window style bit tells Windows not to send parent-notify messages
                // to the parent window when this window is created or destroyed.
                const int WS_EX_NOPARENTNOTIFY = 0x00000004;
                createParams.ExStyle |= WS_EX_NOPARENTNOTIFY;                

                return createParams;
            }
        }

        /// <summary>
        /// [Public method] Initialise this dialog.
        /// Do not call ShowDialog method before calling this method
        /// </summary>
        public void Init()
        {
            InitDialog();
            UpdateDialog();
        }

        /// <summary>
        /// [Virtual method] Initialise this dialog.
        /// Generally init method of Windows Form is executed too (i.e. Initialize method).
        /// </summary>
        protected virtual void InitDialog()
        {
            SuspendLayout();

            // Get data input from ProgressBar class
            DataIn dataIn = data.DataIn;
            // All sizes scale with the font height. With a 16-pixel font the gap is 8, and the
            // label sits at (8, 16) and is 480 by 32. The bar then starts at y = 16 + 32 + 8 = 56,
            // and the cancel button lands at x = 488 - 96 = 392, y = 56 + 32 + 16 = 104.
            int gapSize = this.Font.Height / 2;
            int lineHeight = this.Font.Height;

            // Create components on the form (message label, progress bar, cancel button)
            this.AutoSize = true;
            // Grow-and-shrink auto-sizing fits the form around the controls placed below, so no
            // explicit form size is needed.
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ShowInTaskbar = false;
            // Without a control box there is no close button in the caption. The dialog closes
            // through the cancel button, through Escape when a cancel button exists, or when the
            // timer sets DialogResult.
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.StartPosition = FormStartPosition.CenterParent;

            message = new Label();
            message.Location = new System.Drawing.Point(gapSize, gapSize * 2);
            message.Size = new System.Drawing.Size(lineHeight * 30, lineHeight * 2);
            message.Parent = this;

            progressBar = new System.Windows.Forms.ProgressBar();
            // Whether the bar is indeterminate is decided from config, while the determinate range
            // comes from data.DataIn; UpdateDialog later keeps that range in step with DataIn.
            if (IsIndeterminate())
            {
                progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                progressBar.MarqueeAnimationSpeed = 50;
            }
            else
            {
                progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                progressBar.Minimum = dataIn.MinValue;
                progressBar.Maximum = dataIn.MaxValue;
                progressBar.Value = dataIn.MinValue;
                progressBar.Step = 1;
            }
            progressBar.Location = new System.Drawing.Point(gapSize, message.Bottom + gapSize);
            progressBar.Size = new System.Drawing.Size(lineHeight * 30, lineHeight * 2);
            progressBar.Parent = this;

            cancelButton = null;
            if (config.CanCancel)
            {
                cancelButton = new Button();
                cancelButton.Text = CancelButtonText ?? "Cancel";
                cancelButton.Location = new System.Drawing.Point(progressBar.Right - lineHeight * 6, progressBar.Bottom + gapSize * 2);
                cancelButton.Size = new System.Drawing.Size(lineHeight * 6, lineHeight * 2);
                cancelButton.Parent = this;
                // Registering the button as CancelButton makes Escape click it, which runs
                // OnClickCancel.
                this.CancelButton = cancelButton;
                cancelButton.Click += new EventHandler(OnClickCancel);
            }

            // A Windows Forms timer raises Tick on the UI thread, so OnUpdateTimer can touch
            // controls directly. Ticks are delivered only once ShowDialog's message loop is
            // running.
            updateTimer = new System.Windows.Forms.Timer();
            updateTimer.Interval = 100;
            updateTimer.Tick += new EventHandler(OnUpdateTimer);
            updateTimer.Start();

            ResumeLayout();
        }

        /// <summary>
        /// [Virtual method] Execute some tasks to close this dialog.
        /// Generally this method is executed before this dialog close.
        /// </summary>
        protected virtual void CloseDialog()
        {
            if (updateTimer != null)
            {
                updateTimer.Stop();
                updateTimer.Dispose();
            }
        }

        /// <summary>
        /// [Virtual method] Update dialog state according to input data.
        /// Generally this method is called by OnUpdateTimer method.
        /// </summary>
        protected virtual void UpdateDialog()
        {
            DataIn dataIn = data.DataIn;
            // The title and message are written only when the text differs, so an unchanged state
            // causes no repaint on each tick.
            if ((this.Text == null) || (0 != string.Compare(this.Text, dataIn.Title, StringComparison.CurrentCulture)))
            {
                this.Text = dataIn.Title;
            }
            if ((message.Text == null) || (0 != string.Compare(message.Text, dataIn.Message, StringComparison.CurrentCulture)))
            {
                message.Text = dataIn.Message;
            }
            if (!IsIndeterminate())
            {
                // A changed range resets the value to the new minimum before the current value is
                // clamped into that range.
                if ((progressBar.Minimum != dataIn.MinValue) || (progressBar.Maximum != dataIn.MaxValue))
                {
                    progressBar.Minimum = dataIn.MinValue;
                    progressBar.Maximum = dataIn.MaxValue;
                    progressBar.Value = dataIn.MinValue;
                }
                // The current value is clamped so that an out-of-range number never reaches the
                // control, which would throw. With a range of 0 to 100, a current value of 130
                // shows as 100 and -5 shows as 0.
                int validCurrentValue = ClampValue(dataIn.Current, dataIn.MinValue, dataIn.MaxValue);
                if (progressBar.Value != validCurrentValue)
                {
                    // Only update current value, because of too frequent update values. 
                    // If do not take this guard, the dialog does not disappear after updates
                    progressBar.Value = validCurrentValue;  
                }
            }
        }

        /// <summary>
        /// [Event handler method] Before closing this dialog, cancel button is clicked
        /// </summary>
        /// <param name="sender">Sender object of this event</param>
        /// <param name="e">Argument of this event</param>
        protected void OnClickCancel(Object sender, EventArgs e)
        {
            // The cancel flag is set before DialogResult so the flag is already visible when the
            // modal loop ends. Assigning DialogResult on a modal form closes it.
            data.SetIsCancel(true);
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// [Event handler method] Timer to update state for this dialog
        /// </summary>
        /// <param name="sender">Sender object of this event</param>
        /// <param name="e">Argument of this event</param>
        protected void OnUpdateTimer(Object sender, EventArgs e)
        {
            // The display is refreshed first, so the initial title, message and value are on
            // screen before onDialogStarted runs.
            UpdateDialog();

            if (!initDone)
            {
                // The callback receives the dialog itself, and initDone makes this a one-time
                // call.
                onDialogStarted(this);
                initDone = true;
            }

            // The close request is polled after the update so the final values are drawn before
            // the dialog closes; DialogResult.OK ends the modal loop.
            if (data.GetShouldClose())
            {
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// [Override method] When this dialog is closed, this method is executed
        /// </summary>
        /// <param name="e">Argument of closed form event</param>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The base handler runs only for a real event argument, while the cleanup below runs
            // either way.
            if (e != null)
            {
                base.OnFormClosed(e);
            }
            // The timer is stopped before the closed flag is set, so no tick runs on this dialog
            // after the invoker can see that it closed.
            CloseDialog();
            data.SetIsClosed(true);
        }

        /// <summary>
        /// [Protected method] Return true when the range of ProgressBarDlg is inderterminate (min value = max value)
        /// </summary>
        /// <returns>Result</returns>
        protected bool IsIndeterminate()
        {
            // Equal bounds, including 0 to 0, give a marquee bar that shows activity without a
            // position.
            if (config.MinValue == config.MaxValue)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// [Protected method] Return value clamped by ranged parameters
        /// </summary>
        /// <param name="value">Current value</param>
        /// <param name="minValue">Min value</param>
        /// <param name="maxValue">Max value</param>
        /// <returns>Clamped value</returns>
        protected int ClampValue(int value, int minValue, int maxValue)
        {
            if (value < minValue)
            {
                return minValue;
            }
            if (value > maxValue)
            {
                return maxValue;
            }
            return value;
        }

        /// <summary>
        ///  [Private member variable] Instance of Config class that is input to the dialog
        /// </summary>
        private Config config;

        /// <summary>
        /// [Private member variable] Instance of Data class that is input and output to the dialog. 
        /// This object is used as an communication medium between the dialog and an invoker of the dialog
        /// </summary>
        private Data data;

        /// <summary>
        /// [Private member variable] Callback method that is executed when the dialog is shown
        /// </summary>
        private Action<object> onDialogStarted;

        /// <summary>
        /// [Private member variable] Label on the non-modal progress bar dialog
        /// </summary>
        private Label message;

        /// <summary>
        /// [Private member variable] Progress bar on the non-modal progress bar dialog
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar;

        /// <summary>
        /// [Private member variable] Cancel button on the non-modal progress bar dialog
        /// </summary>
        private Button cancelButton;

        /// <summary>
        /// [Private member variable] Timer for the non-modal progress bar dialog
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;

        /// <summary>
        /// [Private member variable] True if init method is done completely
        /// </summary>
        private bool initDone;
    }
}
