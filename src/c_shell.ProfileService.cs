/*
 * Helpers over AppSettings for stored secrets and profile lookup. ClearStoredPasswords wipes the
 * last-used and per-profile secrets, MigrateLegacySecrets encrypts any that are still plain text
 * through PasswordProtector, and FindProfile returns the first profile matching user, host and
 * port.
 */
using System;

namespace c_shell
{
    public static class ProfileService
    {
        public static void ClearStoredPasswords(AppSettings appSettings)
        {
            if (appSettings == null) return;
            appSettings.LastPassword = "";
            appSettings.LastPrivateKeyPassphrase = "";
            if (appSettings.Profiles == null) return;
            foreach (ConnectionProfile profile in appSettings.Profiles)
            {
                profile.Password = "";
                profile.PrivateKeyPassphrase = "";
            }
        }

        public static int MigrateLegacySecrets(AppSettings appSettings)
        {
            // Does nothing and returns 0 when passwords are not to be saved. The count covers only
            // values encrypted in this call, so already encrypted or empty values are not counted.
            if (appSettings == null || !appSettings.SavePasswords) return 0;
            int migrated = 0;

            appSettings.LastPassword = MigrateSecret(appSettings.LastPassword, ref migrated);
            appSettings.LastPrivateKeyPassphrase = MigrateSecret(appSettings.LastPrivateKeyPassphrase, ref migrated);

            if (appSettings.Profiles != null)
            {
                foreach (ConnectionProfile profile in appSettings.Profiles)
                {
                    if (profile == null) continue;
                    profile.Password = MigrateSecret(profile.Password, ref migrated);
                    profile.PrivateKeyPassphrase = MigrateSecret(profile.PrivateKeyPassphrase, ref migrated);
                }
            }

            return migrated;
        }

        /// <summary>
        /// A plain-text secret that cannot be encrypted comes back empty, so it is dropped from the
        /// settings instead of being kept unencrypted.
        /// </summary>
        private static string MigrateSecret(string storedText, ref int migrated)
        {
            if (String.IsNullOrEmpty(storedText)) return String.Empty;
            if (PasswordProtector.IsProtected(storedText)) return storedText;

            string encrypted;
            if (PasswordProtector.TryProtect(storedText, out encrypted))
            {
                migrated++;
                return encrypted;
            }

            return String.Empty;
        }

        public static ConnectionProfile FindProfile(AppSettings appSettings, string user, string host, string port)
        {
            if (appSettings == null || appSettings.Profiles == null) return null;

            foreach (ConnectionProfile profile in appSettings.Profiles)
            {
                if (SameProfile(profile, user, host, port)) return profile;
            }

            return null;
        }

        /// <summary>
        /// User, host and port are compared ignoring case. A null or empty port counts as "22", so
        /// a profile without a port matches port 22. Whitespace is not trimmed here, unlike in the
        /// host-key helpers.
        /// </summary>
        public static bool SameProfile(ConnectionProfile profile, string user, string host, string port)
        {
            if (profile == null) return false;

            return String.Equals(SafeText(profile.User, ""), SafeText(user, ""), StringComparison.OrdinalIgnoreCase)
                && String.Equals(SafeText(profile.Host, ""), SafeText(host, ""), StringComparison.OrdinalIgnoreCase)
                && String.Equals(SafeText(profile.Port, "22"), SafeText(port, "22"), StringComparison.OrdinalIgnoreCase);
        }

        private static string SafeText(string value, string fallback)
        {
            return String.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
