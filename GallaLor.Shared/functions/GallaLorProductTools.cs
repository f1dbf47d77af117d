/*
 * Locates and starts companion executables, returning a success flag with a user-facing error
 * message instead of throwing. Product lookup checks, in order, the running application's own
 * folder, then an install Path value read from the registry under the machine and user hives in
 * 64- and 32-bit views, then publisher folders under the Program Files directories; the first
 * existing file wins. Both public entry points hand the found path to a shared starter that turns
 * launch exceptions into messages.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace GallaLor.functions;

public static class GallaLorProductTools
{
    private const string Manufacturer = "GallaLor LLC";

    public static bool TryLaunchProduct(string productName, string executableName, out string error)
    {
        error = string.Empty;
        var path = FindProductExecutable(productName, executableName);
        if (path == null)
        {
            error = $"{productName} is not installed on this computer.";
            return false;
        }

        return TryStart(path, out error);
    }

    public static bool TryLaunchUpdater(out string error)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "updater.exe");
        if (!File.Exists(path))
        {
            error = "The updater is not installed with this application.";
            return false;
        }

        return TryStart(path, out error);
    }

    /// <summary>
    /// Returns null when no candidate file exists; a registry folder that lacks the executable does
    /// not stop the search.
    /// </summary>
    private static string? FindProductExecutable(string productName, string executableName)
    {
        var sibling = Path.Combine(AppContext.BaseDirectory, executableName);
        if (File.Exists(sibling))
            return sibling;

        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Any registry failure, such as a denied key, only skips this hive and view
                // combination.
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var productKey = baseKey.OpenSubKey($@"Software\{Manufacturer}\{productName}");
                    var installPath = Convert.ToString(productKey?.GetValue("Path"));
                    if (string.IsNullOrWhiteSpace(installPath))
                        continue;

                    // Strips surrounding whitespace and quotes, so a value stored as "C:\Apps\X"
                    // combines to C:\Apps\X\<executableName>.
                    var executable = Path.Combine(installPath.Trim().Trim('"'), executableName);
                    if (File.Exists(executable))
                        return executable;
                }
                catch { }
            }
        }

        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;

            foreach (var publisher in new[] { "GallaLor", Manufacturer })
            {
                var candidate = Path.Combine(root, publisher, productName, executableName);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    private static bool TryStart(string path, out string error)
    {
        try
        {
            // The working directory is the executable's own folder, so relative paths it uses
            // resolve there, and UseShellExecute lets the shell start it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                WorkingDirectory = Path.GetDirectoryName(path) ?? AppContext.BaseDirectory,
                UseShellExecute = true,
            });
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause rather than a wrapping exception's
            // message.
            error = ex.GetBaseException().Message;
            return false;
        }
    }
}
