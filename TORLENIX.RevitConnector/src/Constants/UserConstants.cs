namespace TORLENIX.RevitConnector.Constants
{
    public static class UserConstants
    {
        /// <summary>
        /// Names of the settings given from outside the program (see SettingsOperations).
        /// </summary>
        public static class SettingNames
        {
            public const string FixRoomProblems = "FixRoomProblems";
        }
    }
}
