/*
 * Keeps a single file at a fixed location in isolated storage, scoped to the user and the
 * assembly. The constructor opens the store and creates the file's directory. After that, Store
 * and Read can be called in any order. Store replaces the whole file. Read returns an in-memory
 * copy of it, or an empty stream when no file or directory exists.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using BelviLix.Authentication.Internal.Utils;

namespace BelviLix.Authentication.Internal.Services
{
    /// <summary>
    /// Very basic data storage, uses standard <see cref="IsolatedStorageFile" /> storage mechanism.
    /// </summary>
    internal class DataStorage
    {
        private readonly DataStorageLocation _location;
        /// <summary>
        /// Assigned once, through InitStorage called from the constructor. It is nullable only
        /// because the assignment happens outside the constructor body.
        /// </summary>
        private IsolatedStorageFile? _isolatedStorage;

        public DataStorage(DataStorageLocation location)
        {
            Log.Debug<DataStorage>("New data storage");
            Log.Verbose<DataStorage>("Path: " + location.FullPath);

            _location = location;
            InitStorage();
        }

        /// <summary>
        /// Stores data, replacing any previously stored data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool Store(Stream data)
        {
            try
            {
                using var storage = new IsolatedStorageFileStream(
                    _location.FullPath,
                    FileMode.Create,
                    FileAccess.Write,
                    _isolatedStorage
                );

                // Copying starts at the source stream's current position, not at its beginning. A
                // caller that has just written data must rewind it first, or only the rest of the
                // stream is stored.
                storage.Position = 0;
                data.CopyTo(storage);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged as fatal and reported as false instead of being thrown.
                Log.Fatal<DataStorage>(ex);
                return false;
            }
        }

        public Stream Read()
        {
            try
            {
                using var storage = new IsolatedStorageFileStream(
                    _location.FullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    _isolatedStorage
                );

                // The file is copied into memory so that it can be closed on return. After CopyTo
                // the returned MemoryStream sits at its end, so a reader must set Position to 0
                // before reading.
                var stream = new MemoryStream();
                storage.CopyTo(stream);
                return stream;
            }
            catch (FileNotFoundException)
            {
                // A missing file or directory gives Stream.Null, which reads as empty. Other
                // exceptions, such as access errors, reach the caller.
                Log.Debug<DataStorage>($"A file {_location.FullPath} doesn't exists");
                return Stream.Null;
            }
            catch (DirectoryNotFoundException)
            {
                Log.Debug<DataStorage>($"A directory \"{_location.DirectoryName}\" doesn't exists");
                return Stream.Null;
            }
        }

        private void InitStorage()
        {
            Log.Verbose<DataStorage>("Init started");

            _isolatedStorage = IsolatedStorageFile.GetStore(
                IsolatedStorageScope.User | IsolatedStorageScope.Assembly,
                null,
                null
            );

            // The directory is created up front so that Store's FileMode.Create does not fail on
            // first use for lack of a directory.
            _isolatedStorage.CreateDirectory(_location.DirectoryName);

            Log.Verbose<DataStorage>("Init ended");
        }
    }
}
