/*
 * Configures WinForms rendering and SQLitePCL, checks the R2F product license, and opens the
 * Run2Flow window only if that check passes.
 */
using GallaLor.functions;
using GallaLor;
using SQLitePCL;
using System;
using System.Windows.Forms;

namespace Run2FlowApp
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Batteries.Init();

            // The license check is awaited synchronously before the message loop starts. If it
            // fails, a warning is shown and Main returns without ever creating the window.
            if (!GallaLorLicenseIdentity.EnsureLicenseAllowedForProductAsync("R2F").GetAwaiter().GetResult())
            {
                MessageBox.Show("Run2Flow is not available for this license.\n\nPlease verify that the Run2Flow product is active on your GallaLor account.", "Run2Flow License Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Application.Run(new Run2Flow());
        }
    }

    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // SystemAware scaling uses the system DPI taken at startup.
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
