using System;

namespace BrivoLin.Utils.Operations
{
  /// <summary>
  /// Settings given from outside the program.
  /// </summary>
  public static class SettingsOperations
  {
    /// <summary>
    /// Reads a boolean setting from the environment variable of that name; missing or not
    /// "true"/"false" reads as false.
    /// </summary>
    public static bool GetBooleanConsoleSetting(string settingName)
    {
      bool value;
      return bool.TryParse(Environment.GetEnvironmentVariable(settingName), out value) && value;
    }
  }
}
