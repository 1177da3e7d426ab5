/*
 * Pairs a directory and a file name into one storage location.
 */
namespace BelviLix.Authentication.Internal.Utils
{
    /// <summary>
    /// Data storage location
    /// </summary>
    internal struct DataStorageLocation
    {
        #region Properties

        /// <summary>
        /// Gets the file name
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets the directory name
        /// </summary>
        public string DirectoryName { get; private set; }

        /// <summary>
        /// Gets the full path
        /// </summary>
        public string FullPath => $"{DirectoryName}\\{FileName}";

        #endregion




        #region Constructors

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="directoryName">Name of the directory</param>
        /// <param name="fileName">Name of the file</param>
        public DataStorageLocation(string directoryName, string fileName)
        {
            // Nothing is validated or trimmed: directory C:\Data and file s.json give
            // C:\Data\s.json, a null part becomes empty text in FullPath, and a directory ending
            // in a backslash gives a doubled separator.
            FileName = fileName;
            DirectoryName = directoryName;
        }

        #endregion
    }
}
