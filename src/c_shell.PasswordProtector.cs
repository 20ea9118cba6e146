/*
 * Encrypts saved passwords with Windows DPAPI in the current-user scope, so only the same Windows
 * account can decrypt them. Encrypted values are stored as the prefix followed by the Base64 of
 * the DPAPI output, and every method uses the prefix to tell encrypted text from plain text. Both
 * directions swallow errors and return an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace c_shell
{
    public static class PasswordProtector
    {
        private const string Prefix = "dpapi:";
        /// <summary>
        /// This extra entropy is passed to both Protect and Unprotect, and the same bytes are
        /// needed to decrypt.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("c_shell.password.v1");

        public static string Protect(string plainText)
        {
            if (String.IsNullOrEmpty(plainText)) return String.Empty;
            // An already prefixed value is returned as is, so protecting it again does not encrypt
            // twice.
            if (IsProtected(plainText)) return plainText;

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] protectedBytes = ProtectedData.Protect(
                    plainBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                // Fail closed: niemals unverschluesselt abspeichern.
                return String.Empty;
            }
        }

        public static string Unprotect(string storedText)
        {
            if (String.IsNullOrEmpty(storedText)) return String.Empty;
            // Values without the prefix are returned unchanged, which keeps older plain-text
            // settings readable.
            if (!IsProtected(storedText)) return storedText;

            try
            {
                // The prefix check ignores case, but every casing has the same length, so cutting
                // Prefix.Length characters leaves only the Base64 part.
                string base64 = storedText.Substring(Prefix.Length);
                byte[] protectedBytes = Convert.FromBase64String(base64);
                byte[] plainBytes = ProtectedData.Unprotect(
                    protectedBytes,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // Fail soft: moeglicherweise kopierte Settings vom anderen Windows-Benutzer.
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns true when the result can be stored, meaning an empty input or an output that
        /// carries the prefix. A failed encryption yields an empty string without the prefix, so
        /// the method returns false.
        /// </summary>
        public static bool TryProtect(string plainText, out string protectedText)
        {
            protectedText = Protect(plainText);
            return String.IsNullOrEmpty(plainText) || IsProtected(protectedText);
        }

        public static bool IsLegacyPlainTextSecret(string storedText)
        {
            return !String.IsNullOrEmpty(storedText) && !IsProtected(storedText);
        }

        public static bool IsProtected(string storedText)
        {
            return !String.IsNullOrEmpty(storedText) && storedText.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
