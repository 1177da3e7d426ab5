/*
 * Builds the settings for restoring a window's state, only through the static Create factories
 * because the constructor is private. A configuration names a restorable view model and a view id
 * and carries two switches: RestoreState, which starts true, and PreservePosition, which comes
 * from the flags.
 */
using BrivoLin.ViewModels.Interfaces;

namespace BrivoLin.Views.Utils
{
    public class WindowConfiguration
    {
        private WindowConfiguration()
        {
            RestoreState = true;
            PreservePosition = false;
            ViewId = string.Empty;
        }

        public IRestorableVM RestorableVm { get; set; }

        public string ViewId { get; set; }

        public bool RestoreState { get; set; }

        public bool PreservePosition { get; set; }

        /// <summary>
        /// Gives no view model, an empty id, RestoreState true and PreservePosition false.
        /// </summary>
        public static WindowConfiguration Create() => Create(null, string.Empty);

        public static WindowConfiguration Create(
            IRestorableVM restorable,
            string vmId,
            WindowConfigurationFLags flags = WindowConfigurationFLags.NoConf)
        {
            var windowConfiguration = new WindowConfiguration
            {
                RestorableVm = restorable,
                ViewId = vmId
            };

            if (windowConfiguration.RestorableVm != null
                && !string.IsNullOrEmpty(windowConfiguration.ViewId))
            {
                windowConfiguration.RestoreState = true;
            }

            windowConfiguration.ApplyFlags(flags);

            return windowConfiguration;
        }

        private void ApplyFlags(WindowConfigurationFLags flags)
        {
            // Only the PositionRestoreEnabled bit is read, so with the default NoConf
            // PreservePosition stays false.
            PreservePosition = flags.HasFlag(WindowConfigurationFLags.PositionRestoreEnabled);
        }
    }
}
