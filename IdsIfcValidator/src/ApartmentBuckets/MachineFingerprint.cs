/*
 * Builds a per-machine identifier by hashing machine data with SHA-256 and keeps the hex result in
 * a static field for the rest of the process. It prefers a value read from the 64-bit registry
 * view under HKLM. If that value cannot be read, it uses a Messages marker plus the normalised
 * machine name instead. Either way, an environment variable value, trimmed and upper-cased, is
 * added before hashing.
 */
namespace ApartmentBuckets
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.Win32;
    using Localization;

    internal static class MachineFingerprint
    {
        private static string cachedFingerprint;

        /// <summary>SHA-256 hex hash of the machine GUID (or machine name) and an environment value; computed once.</summary>
        public static string GetFingerprint()
        {
            if (cachedFingerprint != null)
            {
                return cachedFingerprint;
            }

            string machineGuid = ReadMachineGuid();
            string environmentValue = Normalize(Environment.GetEnvironmentVariable(Messages.aix()));
            // The parts are joined with a Messages separator. Any change to their order, their
            // normalisation or the separator changes every fingerprint.
            List<string> parts = (machineGuid == null)
                ? new List<string> { Messages.aiY(), Normalize(Environment.MachineName), environmentValue }
                : new List<string> { machineGuid, environmentValue };

            string joined = string.Join(Messages.Cy(), parts);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                // The builder's capacity allows two characters for each of the 32 hash bytes; each
                // byte is formatted with the Messages format string.
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString(Messages.aiy()));
                }
                cachedFingerprint = builder.ToString();
            }
            return cachedFingerprint;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = baseKey.OpenSubKey(Messages.aiZ()))
                {
                    string value = subKey?.GetValue(Messages.aiz()) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // The value is trimmed and lower-cased so spacing or letter case in the
                        // stored text does not change the hash, and a blank value counts as
                        // missing.
                        return value.Trim().ToLowerInvariant();
                    }
                }
            }
            catch { }
            // A missing key, a missing value, a non-string value or any registry error all give
            // null, which selects the machine-name path.
            return null;
        }

        private static string Normalize(string value)
        {
            // A null value is replaced by Messages.e(), so Trim and ToUpperInvariant never see
            // null.
            return (value ?? Messages.e()).Trim().ToUpperInvariant();
        }
    }
}
