using BrivoLin.ViewModels.Interfaces;
using BrivoLin.ViewModels.Utils;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Shows the windows of the add-in over the owner window. The view model of the configuration
    /// becomes the DataContext; its restorable state and, when asked, the window position are kept
    /// by view id for this session and restored on the next showing.
    /// </summary>
    public class WindowManager
    {
        private static WindowManager instance;

        private readonly VMStateCache stateCache = new VMStateCache();
        private readonly Dictionary<string, string> positions = new Dictionary<string, string>();

        public static WindowManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WindowManager();
                }
                return instance;
            }
        }

        public IntPtr OwnerHandle { get; set; }

        /// <summary>
        /// Shows a ModelessWindowBase with Show() and returns true; any other window is shown
        /// modally and true is returned for a confirmed (OK) or interrupted close.
        /// </summary>
        public bool ShowWindow(Window window, WindowConfiguration configuration)
        {
            IRestorableVM vm = configuration.RestorableVm;
            string viewId = configuration.ViewId;
            bool modeless = window is ModelessWindowBase;

            if (vm != null)
            {
                window.DataContext = vm;
            }
            if (OwnerHandle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = OwnerHandle;
            }

            string restoredVersion;
            VMState state;
            if (vm != null && configuration.RestoreState && stateCache.HasStateForVm(viewId)
                && stateCache.GetRestorableState(vm, viewId, out restoredVersion, out state))
            {
                vm.ApplyRestorableState(state, restoredVersion);
            }

            if (configuration.PreservePosition && !string.IsNullOrEmpty(viewId))
            {
                window.SourceInitialized += (s, e) =>
                {
                    string placement;
                    if (positions.TryGetValue(viewId, out placement))
                    {
                        window.SetPosition(placement);
                    }
                };
                window.Closing += (s, e) => positions[viewId] = window.GetPosition();
            }

            IInterruptableWindowVM interruptable = vm as IInterruptableWindowVM;
            if (interruptable != null)
            {
                // An interrupt closes the window as confirmed, so the caller reads Interrupted.
                interruptable.InterruptExecutedAction = p =>
                {
                    if (modeless)
                        window.Close();
                    else
                        window.DialogResult = true;
                };
            }

            if (modeless)
            {
                window.Closed += (s, e) => SaveState(vm, viewId);
                window.Show();
                return true;
            }

            bool result = window.ShowDialog() == true;
            if (result)
            {
                SaveState(vm, viewId);
            }
            return result;
        }

        private void SaveState(IRestorableVM vm, string viewId)
        {
            if (vm != null && !string.IsNullOrEmpty(viewId))
            {
                stateCache.SaveState(vm, viewId, vm.GetRestorableState());
            }
        }
    }
}
