/*
 * Runs an updater executable expected beside the application. At startup, a hidden check-only run
 * is awaited off the UI thread, and its exit code decides whether the updater is then started
 * visibly. A manual check skips the exit-code step and starts the updater directly, reporting
 * missing files or start errors in a message box. Both paths need updater.exe and updater.ini in
 * the application's base folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaLor.functions
{
    public static class GallaLorUpdater
    {
        /// <summary>
        /// This is the exit code from the check-only run that the code treats as no update; any
        /// other code, including a failure code, leads to a visible updater run.
        /// </summary>
        private const int NoUpdateExitCode = -536870895;

        public static string AppFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string UpdaterPath
        {
            get { return Path.Combine(AppFolder, "updater.exe"); }
        }

        public static string UpdaterIniPath
        {
            get { return Path.Combine(AppFolder, "updater.ini"); }
        }

        public static bool UpdaterFilesExist()
        {
            return File.Exists(UpdaterPath) && File.Exists(UpdaterIniPath);
        }

        /// <summary>
        /// Returns true only when the visible updater was started; missing files, the no-update
        /// exit code or any exception all give false with no message to the user.
        /// </summary>
        public static async Task<bool> CheckForUpdatesOnStartupAsync(IWin32Window owner)
        {
            try
            {
                if (!UpdaterFilesExist())
                    return false;

                int code = await RunUpdaterJustCheckAsync();

                if (code == NoUpdateExitCode)
                    return false;

                RunUpdaterNormal();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void CheckForUpdatesManual(IWin32Window owner)
        {
            try
            {
                if (!File.Exists(UpdaterPath))
                {
                    MessageBox.Show(
                        owner,
                        "The updater executable was not found.\n\n" +
                        "Expected location:\n" + UpdaterPath,
                        "Updater Not Found",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                if (!File.Exists(UpdaterIniPath))
                {
                    MessageBox.Show(
                        owner,
                        "The updater configuration file was not found.\n\n" +
                        "Expected location:\n" + UpdaterIniPath,
                        "Updater Configuration Missing",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                RunUpdaterNormal();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    owner,
                    "Unable to start the updater.\n\n" + ex.Message,
                    "Update Check Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private static Task<int> RunUpdaterJustCheckAsync()
        {
            // Task.Run keeps WaitForExit off the calling thread, so the UI stays responsive while
            // the check runs.
            return Task.Run(delegate
            {
                using (Process p = new Process())
                {
                    p.StartInfo.WorkingDirectory = AppFolder;
                    p.StartInfo.FileName = UpdaterPath;
                    p.StartInfo.Arguments = "/justcheck";
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.CreateNoWindow = true;
                    // UseShellExecute must be false for CreateNoWindow to take effect on this
                    // hidden run.
                    p.StartInfo.UseShellExecute = false;

                    p.Start();
                    p.WaitForExit();

                    return p.ExitCode;
                }
            });
        }

        /// <summary>
        /// Starts the updater through the shell with a normal window and does not wait for it to
        /// exit.
        /// </summary>
        private static void RunUpdaterNormal()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = AppFolder;
            startInfo.FileName = UpdaterPath;
            startInfo.Arguments = "";
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
        }
    }
}
