/*
 * Finds and starts an installed product's executable. The install folder is looked up first in the
 * registry and then in the Program Files folders, and the first folder that actually contains the
 * executable is used. TryLaunch turns a lookup miss or a start failure into a user-facing message
 * in error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace GallaLor.functions
{
    internal static class InstalledProductLauncher
    {
        /// <summary>
        /// This folder name is used both in the registry key path and as one of the Program Files
        /// folder styles.
        /// </summary>
        private const string Manufacturer = "GallaLor LLC";

        public static bool TryLaunch(string productName, string executableName, out string error)
        {
            error = string.Empty;

            if (!TryResolveExecutablePath(productName, executableName, out string executablePath))
            {
                error = productName + " is licensed but is not installed on this computer.\n\n" +
                        "Please run the GallaLor Suite installer again and install " + productName + ".";
                return false;
            }

            try
            {
                // The working directory is set to the executable's own folder, and the process is
                // started through the shell without waiting for it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty,
                    UseShellExecute = true
                });

                return true;
            }
            catch (Exception ex)
            {
                error = "Unable to start " + productName + ".\n\n" + ex.GetBaseException().Message;
                return false;
            }
        }

        private static bool TryResolveExecutablePath(string productName, string executableName, out string executablePath)
        {
            executablePath = string.Empty;

            // The search order is LocalMachine 64-bit, LocalMachine 32-bit, CurrentUser 64-bit,
            // then CurrentUser 32-bit; a registry Path whose folder lacks the executable does not
            // stop the search.
            RegistryHive[] hives =
            {
                RegistryHive.LocalMachine,
                RegistryHive.CurrentUser
            };

            RegistryView[] views =
            {
                RegistryView.Registry64,
                RegistryView.Registry32
            };

            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    string installPath = ReadInstallPath(hive, view, productName);

                    if (TryUseCandidate(installPath, executableName, out executablePath))
                        return true;
                }
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            string[] bases =
            {
                programFiles,
                programFilesX86
            };

            // The fallback tries Program Files and then Program Files (x86), each first with a
            // fixed short folder name and then with the Manufacturer folder, both followed by
            // productName.
            string[] folderStyles =
            {
                Path.Combine("GallaLor", productName),
                Path.Combine(Manufacturer, productName)
            };

            foreach (string baseFolder in bases)
            {
                // GetFolderPath returns an empty string for a special folder the system does not
                // provide, and that base is skipped.
                if (string.IsNullOrWhiteSpace(baseFolder))
                    continue;

                foreach (string folderStyle in folderStyles)
                {
                    string candidatePath = Path.Combine(baseFolder, folderStyle);

                    if (TryUseCandidate(candidatePath, executableName, out executablePath))
                        return true;
                }
            }

            return false;
        }

        private static string ReadInstallPath(RegistryHive hive, RegistryView view, string productName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey productKey = baseKey.OpenSubKey(string.Format(@"Software\{0}\{1}", Manufacturer, productName), false))
                {
                    // Reads the Path value under Software\Manufacturer\productName; a missing key
                    // or value yields an empty or null result and a registry error returns null,
                    // and TryUseCandidate rejects all of these.
                    return Convert.ToString(productKey?.GetValue("Path"))?.Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool TryUseCandidate(string installPath, string executableName, out string executablePath)
        {
            executablePath = string.Empty;

            if (string.IsNullOrWhiteSpace(installPath))
                return false;

            // Strips surrounding spaces and quotes before the executable name is appended, so a
            // stored value such as "C:\Apps\Tool" becomes C:\Apps\Tool.
            string cleanPath = installPath.Trim().Trim('"');
            string candidatePath = Path.Combine(cleanPath, executableName);

            if (!File.Exists(candidatePath))
                return false;

            executablePath = candidatePath;
            return true;
        }
    }
}
