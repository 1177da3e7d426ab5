namespace BrivoLin.Views.Utils
{
    /// <summary>
    /// Options passed to WindowConfiguration.Create; WindowConfiguration keeps only
    /// PositionRestoreEnabled, which WindowPlacement includes.
    /// </summary>
    [Flags]
    public enum WindowConfigurationFLags
    {
        NoConf = 0,
        PositionRestoreEnabled = 1,
        Lite = 2,
        ShowMaximized = 4,
        OnlyDirectChildWindowsAreSaved = 8,
        CloseOnLostFocus = 16,
        WindowPlacement = 32 | PositionRestoreEnabled
    }
}
