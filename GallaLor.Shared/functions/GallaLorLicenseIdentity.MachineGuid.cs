using System;
using Microsoft.Win32;

namespace GallaLor.functions
{
    public static partial class GallaLorLicenseIdentity
    {
        /// <summary>
        /// Windows machine id (HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid), empty where it cannot be read.
        /// </summary>
        private static string GetMachineGuid()
        {
            try
            {
                // Requests the 64-bit view so a 32-bit process reads the real key, not the
                // redirected copy.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or value gives an empty string.
                    return Convert.ToString(key?.GetValue("MachineGuid"))?.Trim() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
