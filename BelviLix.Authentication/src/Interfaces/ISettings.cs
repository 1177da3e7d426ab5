namespace BelviLix.Authentication.Interfaces
{
    /// <summary>
    /// Represents settings object
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Log or cache file path
        /// </summary>
        string LogFileLocation { get; set; }
        /// <summary>
        /// Log level
        /// </summary>
        /// <seealso cref="LogLevel" />
        int LogLevel { get; set; }
    }
}
