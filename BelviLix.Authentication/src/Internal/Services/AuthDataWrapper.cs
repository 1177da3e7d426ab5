/*
 * Turns an authentication session into an encrypted stream and back, using the injected serializer
 * for the text form and Windows DPAPI through ProtectedData for the bytes. Wrap goes from session
 * to serialized string, then UTF-8 bytes, then encrypted bytes written into a new MemoryStream,
 * and UnWrap runs the same chain in reverse. Both directions use the CurrentUser scope and no
 * entropy, and these must match between them, so data wrapped under one Windows user account can
 * only be unwrapped by that same account.
 */
using BelviLix.Authentication.Internal.Interfaces;
using BelviLix.Authentication.Internal.Utils;
using BelviLix.Authentication.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelviLix.Authentication.Internal.Services
{
    internal class AuthDataWrapper
    {
        /// <summary>
        /// Shared by Wrap and UnWrap; both must use the same text format or UnWrap cannot rebuild
        /// the session.
        /// </summary>
        private IAuthStorageSerializer _sessionSerializer;

        public AuthDataWrapper(IAuthStorageSerializer sessionSerializer)
        {
            _sessionSerializer = sessionSerializer;
        }

        public Stream Wrap(AuthSessionInfo authSession)
        {
            string sessionStr = _sessionSerializer.Serialize(authSession);
            if (string.IsNullOrEmpty(sessionStr))
            {
                throw new InvalidOperationException("Serialization of the authentication session failed.");
            }

            byte[] sessionBytes = Encoding.UTF8.GetBytes(sessionStr);

            // The returned stream is left positioned after the last written byte, so a caller must
            // rewind it before reading from it.
            var encryptedMemoryStream = new MemoryStream();
            this.EncryptDataToStream(sessionBytes, null, DataProtectionScope.CurrentUser, encryptedMemoryStream);
            return encryptedMemoryStream;
        }

        public AuthSessionInfo UnWrap(Stream sessionData)
        {
            // The whole stream length is taken as the encrypted size, so the stream must be
            // positioned at its start and hold exactly one Wrap output.
            byte[] decryptedBytes = this.DecryptDataFromStream(null, DataProtectionScope.CurrentUser, sessionData, (int)sessionData.Length);
            // Wrap refuses to encrypt an empty serialized session, so an empty decrypted result is
            // treated as having no session at all.
            if (decryptedBytes == null || decryptedBytes.Length == 0)
            {
                throw new InvalidOperationException("The stream didn't provide any session data.");
            }

            string sessionStr = Encoding.UTF8.GetString(decryptedBytes);
            return _sessionSerializer.Deserialize(sessionStr);
        }

        // https://docs.microsoft.com/en-us/windows/desktop/seccng/encrypting-data#encryption
        private int EncryptDataToStream(byte[] buffer, byte[] entropy, DataProtectionScope scope, Stream stream)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length <= 0)
            {
                throw new ArgumentException("The buffer is empty", "buffer");
            }
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (!stream.CanWrite)
            {
                throw new IOException("The stream is not writable");
            }

            byte[] correctedEntropy = (entropy == null || entropy.Length == 0) ? null : entropy;
            try
            {
                byte[] encryptedBytes = ProtectedData.Protect(buffer, correctedEntropy, scope);
                stream.Write(encryptedBytes, 0, encryptedBytes.Length);

                // Returns the encrypted byte count, not the plaintext size.
                return encryptedBytes.Length;
            }
            catch (CryptographicException ce)
            {
                // Crypto failures are logged at Fatal and rethrown unchanged; other exceptions,
                // such as an IOException from the stream, bypass this log.
                Log.Fatal<AuthDataWrapper>(ce);
                throw;
            }
        }

        private byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope, Stream stream, int length)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (length <= 0)
            {
                throw new ArgumentException("length");
            }

            byte[] correctedEntropy = (entropy == null || entropy.Length == 0) ? null : entropy;
            byte[] inBuffer = new byte[length];

            try
            {
                byte[] outBuffer;
                if (stream.CanRead)
                {
                    int total = 0, read;
                    // Stream.Read may return fewer bytes than requested, so this keeps reading
                    // until length bytes have arrived or the stream reports its end.
                    while (total < length && (read = stream.Read(inBuffer, total, length - total)) > 0)
                    {
                        total += read;
                    }
                    outBuffer = ProtectedData.Unprotect(inBuffer, correctedEntropy, scope);
                }
                else
                {
                    throw new IOException("Could not read the stream.");
                }

                return outBuffer;
            }
            catch (CryptographicException ce)
            {
                Log.Fatal<AuthDataWrapper>(ce);
                throw;
            }
        }
    }
}
