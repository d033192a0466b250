/*
 * Allow-list checks for the registry keys and value names Super Boost touches. A key passes if it
 * is one of five fixed paths, or a single subkey under the TCP/IP Interfaces key.
 */
using System;
using System.Text.RegularExpressions;
namespace JaldeZo.Services.Optimizer
{
    // Registry keys and value names that the Super Boost optimizer may read and write.
    internal static class SuperBoostRegistryPolicy
    {
        public const string Tcpip = "HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters";
        public const string SystemProfile = "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile";
        public const string GameBar = "HKCU\\Software\\Microsoft\\GameBar";
        public const string GameConfigStore = "HKCU\\System\\GameConfigStore";
        public const string GameDvr = "HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameDVR";
        /// <summary>
        /// Matches one path segment of 1 to 80 letters, digits, braces or hyphens. Backslash is
        /// excluded, so deeper subkeys fail, and \z rejects a trailing newline.
        /// </summary>
        private static readonly Regex InterfaceSegment = new(@"^[A-Za-z0-9{}\-]{1,80}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly string[] FixedKeys = [Tcpip, SystemProfile, GameBar, GameConfigStore, GameDvr];
        /// <summary>
        /// Ending in a backslash keeps the bare Tcpip key from matching here; that key passes
        /// through FixedKeys instead.
        /// </summary>
        private const string InterfacesPrefix = Tcpip + "\\Interfaces\\";
        private const int MaxValueNameLength = 255;

        public static bool IsAllowedKey(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath)) return false;
            foreach (var fixedKey in FixedKeys)
            {
                if (string.Equals(fixedKey, keyPath, StringComparison.OrdinalIgnoreCase)) return true;
            }
            if (!keyPath.StartsWith(InterfacesPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            var segment = keyPath[InterfacesPrefix.Length..];
            return InterfaceSegment.IsMatch(segment);
        }

        public static bool IsValidValueName(string name)
        {
            // Empty names fail, so the unnamed default value can never be addressed.
            if (string.IsNullOrEmpty(name) || name.Length > MaxValueNameLength) return false;
            foreach (var c in name)
            {
                if (char.IsControl(c) || c == '\\') return false;
            }
            return true;
        }
    }
}
