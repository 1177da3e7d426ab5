/*
 * Persists and restores one authentication session per client id, wrapping it with AuthDataWrapper
 * and handing the encrypted stream to DataStorage under the folder Auth\<clientId> and the file
 * AuthSessionInfo.dat. Both methods build that same location from the client id, so a restore
 * reads what a store wrote for the same id. An empty client id throws, while every other failure
 * is logged and turned into false or a default value.
 */
using BelviLix.Authentication.Internal.Utils;
using BelviLix.Authentication.Models;
using System;
using System.IO;

namespace BelviLix.Authentication.Internal.Services
{
    internal static class AuthSessionStorageManager
    {
        /// <summary>
        /// Stores the auth session
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="asi"></param>
        /// <returns></returns>
        public static bool StoreAuthSession(string clientId, AuthSessionInfo asi)
        {
            Log.Verbose($"{nameof(AuthSessionStorageManager)}.{nameof(StoreAuthSession)}()");

            if(string.IsNullOrEmpty(clientId))
            {
                Log.Fatal(typeof(AuthSessionStorageManager), $"{nameof(StoreAuthSession)}() / Client id is empty");
                throw new ArgumentException("Client id cannot be empty", nameof(clientId));
            }

            try
            {
                var wrapper = new AuthDataWrapper(new AuthStorageSerializer());
                // Any serialization or encryption failure thrown here is caught below, so
                // StoreAuthSession reports it only as false.
                Stream authSessionData = wrapper.Wrap(asi);

                Log.Information($"Data stream length to store: {authSessionData.Length}");
                // Wrap leaves the stream positioned at its end.
                authSessionData.Position = 0; // Let the DataStorage manage the stream positioning

                DataStorage dataStorage = new DataStorage(new DataStorageLocation($"Auth\\{clientId}", "AuthSessionInfo.dat"));
                return dataStorage.Store(authSessionData);
            }
            catch (Exception e)
            {
                Log.Error(typeof(AuthSessionStorageManager), e);
                return false;
            }
        }

        /// <summary>
        /// Restores the auth session
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public static AuthSessionInfo RestoreAuthSession(string clientId)
        {
            Log.Verbose($"{nameof(AuthSessionStorageManager)}.{nameof(RestoreAuthSession)}()");

            if (string.IsNullOrEmpty(clientId))
            {
                Log.Fatal(typeof(AuthSessionStorageManager), $"{nameof(RestoreAuthSession)}() / Client id is empty");
                throw new ArgumentException("Client id cannot be empty", nameof(clientId));
            }

            try
            {
                var wrapper = new AuthDataWrapper(new AuthStorageSerializer());

                DataStorage dataStorage = new DataStorage(new DataStorageLocation($"Auth\\{clientId}", "AuthSessionInfo.dat"));
                Stream readEncryptedData = dataStorage.Read();
                // A null or empty stream from storage means no saved session and yields default
                // without attempting decryption.
                if (readEncryptedData == null || readEncryptedData.Length <= 0L)
                {
                    Log.Debug("Data storage resulted as empty stream.");
                    return default;
                }

                Log.Information($"Data stream length to restore: {readEncryptedData.Length}");
                // UnWrap reads Length bytes from the current position, so this rewind is required.
                readEncryptedData.Position = 0;

                return wrapper.UnWrap(readEncryptedData);
            }
            catch (Exception e)
            {
                Log.Error(typeof(AuthSessionStorageManager), e);
                // Decryption, deserialization and storage failures all end here, so callers cannot
                // tell a corrupt file, or one protected under another user, from an absent one.
                return default;
            }
        }
    }
}
