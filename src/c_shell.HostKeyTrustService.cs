/*
 * Keeps the server host keys the user has accepted in AppSettings.TrustedHostKeys and compares
 * fingerprints against them. Entries are keyed by host, port and key algorithm, and the same
 * normalizing helpers run on both store and lookup, so spacing or host case never creates a second
 * entry. TrustHostKey uses FindTrustedHostKey to either refresh a matching entry or append a new
 * one, and both change only the in-memory settings.
 */
using System;
using System.Collections.Generic;

namespace c_shell
{
    public static class HostKeyTrustService
    {
        /// <summary>
        /// Returns the first entry that matches all three keys, or null when settings is null or
        /// nothing matches. Even a plain lookup creates the list when it is null. Port is compared
        /// as text, so "022" and "22" are different keys.
        /// </summary>
        public static TrustedHostKey FindTrustedHostKey(AppSettings settings, string host, string port, string algorithm)
        {
            if (settings == null) return null;
            if (settings.TrustedHostKeys == null) settings.TrustedHostKeys = new List<TrustedHostKey>();

            string normalizedHost = NormalizeHost(host);
            string normalizedPort = NormalizePort(port);
            string normalizedAlgorithm = NormalizeAlgorithm(algorithm);

            foreach (TrustedHostKey entry in settings.TrustedHostKeys)
            {
                if (entry == null) continue;
                if (String.Equals(NormalizeHost(entry.Host), normalizedHost, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(NormalizePort(entry.Port), normalizedPort, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(NormalizeAlgorithm(entry.Algorithm), normalizedAlgorithm, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// For example, "aa:bb" and " AA:BB " match, because both are trimmed and compared ignoring
        /// case. As soon as either value starts with SHA256:, the comparison becomes exact, so
        /// SHA256:Ab and SHA256:aB differ.
        /// </summary>
        public static bool FingerprintsMatch(string storedFingerprint, string currentFingerprint)
        {
            string stored = NormalizeFingerprint(storedFingerprint);
            string current = NormalizeFingerprint(currentFingerprint);
            if (IsSha256Fingerprint(stored) || IsSha256Fingerprint(current))
            {
                // SHA256 ist case-sensitive (Base64 mit Gross-/Kleinschreibung).
                return String.Equals(stored, current, StringComparison.Ordinal);
            }
            return String.Equals(stored, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites the fingerprint of an existing entry instead of adding a second one, so
        /// trusting a changed key replaces the old trust. CreatedUtc is set only while it still
        /// holds its default value, which keeps the first trust time, and LastSeenUtc is refreshed
        /// on every call. Unlike the lookup, this throws when settings is null.
        /// </summary>
        public static TrustedHostKey TrustHostKey(AppSettings settings, string host, string port, string algorithm, string fingerprint)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (settings.TrustedHostKeys == null) settings.TrustedHostKeys = new List<TrustedHostKey>();

            string normalizedHost = NormalizeHost(host);
            string normalizedPort = NormalizePort(port);
            string normalizedAlgorithm = NormalizeAlgorithm(algorithm);
            string normalizedFingerprint = NormalizeFingerprint(fingerprint);
            DateTime now = DateTime.UtcNow;

            TrustedHostKey existing = FindTrustedHostKey(settings, normalizedHost, normalizedPort, normalizedAlgorithm);
            if (existing != null)
            {
                existing.Fingerprint = normalizedFingerprint;
                existing.LastSeenUtc = now;
                if (existing.CreatedUtc == DateTime.MinValue) existing.CreatedUtc = now;
                return existing;
            }

            TrustedHostKey entry = new TrustedHostKey();
            entry.Host = normalizedHost;
            entry.Port = normalizedPort;
            entry.Algorithm = normalizedAlgorithm;
            entry.Fingerprint = normalizedFingerprint;
            entry.CreatedUtc = now;
            entry.LastSeenUtc = now;
            settings.TrustedHostKeys.Add(entry);
            return entry;
        }

        public static string NormalizeHost(string host)
        {
            // The host is trimmed and lower-cased, so " MyHost " and "myhost" are the same host.
            return String.IsNullOrWhiteSpace(host) ? String.Empty : host.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// A blank port falls back to "22", the standard SSH port, so entries without a port and
        /// entries with 22 coincide.
        /// </summary>
        public static string NormalizePort(string port)
        {
            return String.IsNullOrWhiteSpace(port) ? "22" : port.Trim();
        }

        public static string NormalizeAlgorithm(string algorithm)
        {
            return String.IsNullOrWhiteSpace(algorithm) ? "unbekannt" : algorithm.Trim();
        }

        public static string NormalizeFingerprint(string fingerprint)
        {
            return String.IsNullOrWhiteSpace(fingerprint) ? String.Empty : fingerprint.Trim();
        }

        private static bool IsSha256Fingerprint(string fingerprint)
        {
            return !String.IsNullOrEmpty(fingerprint) && fingerprint.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used for display only, so an empty fingerprint shows a placeholder instead of nothing.
        /// </summary>
        public static string ToDisplayFingerprint(string fingerprint)
        {
            return String.IsNullOrWhiteSpace(fingerprint) ? "<leer>" : fingerprint.Trim();
        }
    }
}
