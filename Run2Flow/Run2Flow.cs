/*
 * Hosts one window where the user picks a runsheet workbook, chooses where to save a flowchart
 * workbook, and runs the conversion off the UI thread while a progress bar tracks it. The create
 * button leads into ProcessRun2FlowAsync. That method rechecks the license, validates the paths,
 * records a telemetry event and hands both paths to Run2FlowConverter on a dedicated STA thread.
 * The shared _isProcessing flag and the enabled state of the buttons allow one conversion at a
 * time. RefreshLicensedState recomputes whether the create button may be used. A menu built after
 * the designer layout offers updates, launching related products and license details.
 */
using GallaLor.functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GallaLor
{
    public class Run2Flow : Form
    {
        /// <summary>
        /// Set from the moment a conversion request is accepted until its finally block runs. Every
        /// early exit in ProcessRun2FlowAsync clears it; a missed reset would leave later clicks
        /// ignored and the create button disabled.
        /// </summary>
        private bool _isProcessing;

        private System.ComponentModel.IContainer? components = null;
        private TextBox runsheetPathTextBox;
        private Label runsheetPathLabel;
        private Button browseButton;
        private Button button2;
        private Button closeButton;
        private Label progressLabel;
        private ProgressBar progressBar1;
        private Label statusLabel;

        public Run2Flow()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it moves and hides controls that
            // InitializeComponent creates and adds the menu above them.
            InitializeCleanMenuLayout();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Run2Flow";
            Load += Run2Flow_Load;
        }

        /// <summary>
        /// Sets the idle status and button state before awaiting telemetry, so a slow telemetry
        /// call does not delay either.
        /// </summary>
        private async void Run2Flow_Load(object sender, EventArgs e)
        {
            SetIdleStatus();
            RefreshLicensedState();
            await RecordRun2FlowTelemetryAsync("app_opened", "Run2Flow Started", "info", "Run2Flow window opened.");
        }

        private void RefreshLicensedState()
        {
            // The create button is enabled only when the license is not locked down, the Run2Flow
            // entitlement is present and no conversion is running. A licensed user in the middle
            // of a conversion still sees it disabled.
            bool isLicensed = !GallaLorLicenseIdentity.IsLicenseLockedDown() && GallaLorLicenseIdentity.HasRun2FlowEntitlement();
            button2.Enabled = isLicensed && !_isProcessing;
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Title = "Select GallaLor Runsheet";
                openFileDialog.Filter = "Excel Workbooks (*.xlsx)|*.xlsx|Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|All Files (*.*)|*.*";
                openFileDialog.Multiselect = false;
                openFileDialog.CheckFileExists = true;
                openFileDialog.CheckPathExists = true;

                // GetInitialInputDirectory can return the configured default folder without
                // checking that it exists, so existence is checked here and My Documents is used
                // instead.
                string initialDirectory = GetInitialInputDirectory();

                if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                {
                    openFileDialog.InitialDirectory = initialDirectory;
                }
                else
                {
                    openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }

                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                runsheetPathTextBox.Text = openFileDialog.FileName;

                // The chosen file's folder is stored only while the remember setting is on
                // (default true); GetInitialInputDirectory reads it on the next browse.
                if (GallaLorStorage.GetSettingBool("RememberLastSelectedFolder", true))
                {
                    string selectedDirectory = Path.GetDirectoryName(openFileDialog.FileName);

                    if (!string.IsNullOrWhiteSpace(selectedDirectory))
                    {
                        GallaLorStorage.SaveSetting("LastSelectedFolder", selectedDirectory);
                    }
                }
            }
        }

        private async void button2_Click(object sender, EventArgs e)
        {
            await ProcessRun2FlowAsync();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private async Task ProcessRun2FlowAsync()
        {
            // The flag is tested and set before the first await, and both happen on the UI thread.
            // A second click that arrives while the license check is pending therefore returns
            // here instead of starting another conversion.
            if (_isProcessing)
            {
                return;
            }

            _isProcessing = true;

            // The license is checked again at click time, not only at startup. If it has since
            // become unavailable, the button state is refreshed after the warning.
            if (!await GallaLorLicenseIdentity.EnsureLicenseAllowedForProductAsync("R2F"))
            {
                _isProcessing = false;
                MessageBox.Show(this, "Run2Flow is not available for this license.\n\nPlease verify that the Run2Flow add-on is active on your GallaLor account, then refresh your license.", "Run2Flow License Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshLicensedState();
                return;
            }

            if (string.IsNullOrWhiteSpace(runsheetPathTextBox.Text))
            {
                _isProcessing = false;
                MessageBox.Show(this, "Please select a GallaLor runsheet first.", "Missing Runsheet", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The trimmed path is used for both the existence check and the conversion, so stray
            // spaces around a typed path do not cause a false not-found.
            string inputFilePath = runsheetPathTextBox.Text.Trim();

            if (!File.Exists(inputFilePath))
            {
                _isProcessing = false;
                MessageBox.Show(this, "The selected runsheet does not exist.", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Cancelling the save dialog yields null, which ends the request silently with the
            // flag already cleared.
            string? savePath = PromptForFlowchartSavePath(inputFilePath);

            if (string.IsNullOrWhiteSpace(savePath))
            {
                _isProcessing = false;
                return;
            }

            try
            {
                // These steps sit inside the try so that finally restores the flag, buttons and
                // status even when telemetry or conversion throws. The create button is disabled
                // here, and RefreshLicensedState in finally decides whether it comes back.
                SetProcessingStatus();
                browseButton.Enabled = false;
                button2.Enabled = false;
                closeButton.Enabled = false;

                await RecordRun2FlowTelemetryAsync(
                    "conversion_started",
                    "Run2Flow Conversion Started",
                    "info",
                    "Run2Flow conversion started.",
                    sourceFileName: Path.GetFileName(inputFilePath),
                    processedFileName: Path.GetFileName(savePath));

                // Progress<int> is created on the UI thread, so reports made on the converter's
                // thread are posted back to the UI thread and handled by SetProgressValue.
                var progress = new Progress<int>(SetProgressValue);
                await ConvertRunsheetToFlowchartOnStaThreadAsync(inputFilePath, savePath, progress);

                // The bar is set to 100 after the task completes, whatever the converter last
                // reported. SetIdleStatus then resets it to 0 and shows Idle before the success
                // message.
                SetProgressValue(100);
                SetIdleStatus();

                // The output opens only while this setting is on (default true). OpenFile handles
                // its own failures, so a launch error never reaches the catch blocks below and the
                // success message still appears.
                if (GallaLorStorage.GetSettingBool("OpenRunsheetAfterProcessing", true))
                {
                    OpenFile(savePath);
                }

                MessageBox.Show(this, "Run2Flow created the flowchart successfully.", "Run2Flow Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (IOException ioEx)
            {
                // Locked or read-only output files get this specific message because IOException
                // is caught before the general handler. UnauthorizedAccessException does not
                // derive from IOException, so it needs its own handler.
                MessageBox.Show(this, "Run2Flow could not write the generated flowchart to the selected file." + Environment.NewLine + Environment.NewLine + "The file may already be open in Excel, marked read-only, or you may not have permission to overwrite it." + Environment.NewLine + Environment.NewLine + "Please close the existing file or choose a different save location." + Environment.NewLine + Environment.NewLine + "Details:" + Environment.NewLine + ioEx.Message, "Cannot Save Flowchart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (UnauthorizedAccessException authEx)
            {
                MessageBox.Show(this, "Run2Flow does not have permission to write the generated flowchart to the selected location." + Environment.NewLine + Environment.NewLine + "Please choose a different folder or file name." + Environment.NewLine + Environment.NewLine + "Details:" + Environment.NewLine + authEx.Message, "Cannot Save Flowchart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Run2Flow could not create the flowchart." + Environment.NewLine + Environment.NewLine + ex.Message, "Run2Flow Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The flag is cleared before RefreshLicensedState reads it, which lets the create
                // button be re-enabled when the license allows.
                _isProcessing = false;
                browseButton.Enabled = true;
                closeButton.Enabled = true;
                SetIdleStatus();
                RefreshLicensedState();
            }
        }

        /// <summary>
        /// Wraps the storage telemetry call with fixed metadata naming the product code, module and
        /// conversion direction. Optional values left unset are stored as null entries rather than
        /// left out. sourceFileName and entryCount are passed to the storage call as separate
        /// arguments, not as metadata.
        /// </summary>
        private static async Task RecordRun2FlowTelemetryAsync(
            string eventType,
            string eventName,
            string severity,
            string message,
            string? details = null,
            string? sourceFileName = null,
            string? processedFileName = null,
            int? entryCount = null,
            long? conversionDurationMs = null)
        {
            Dictionary<string, object?> metadata = new()
            {
                ["product_code"] = "R2F",
                ["module"] = "Run2Flow",
                ["conversion_direction"] = "RunsheetToFlowchart",
                ["processed_file_name"] = processedFileName,
                ["conversion_duration_ms"] = conversionDurationMs
            };

            await GallaLorStorage.RecordTelemetryAndSyncAsync(eventType, eventName, severity, message, details, metadata, sourceFileName, entryCount);
        }

        /// <summary>
        /// Runs the converter on a new background thread in a single-threaded apartment and exposes
        /// the outcome as a Task. Success completes the task; any exception is stored on it, so the
        /// awaiting caller rethrows it into its own catch blocks. As a background thread, it does
        /// not keep the process alive after the window closes.
        /// </summary>
        private Task ConvertRunsheetToFlowchartOnStaThreadAsync(string inputFilePath, string savePath, IProgress<int> progress)
        {
            var tcs = new TaskCompletionSource<bool>();

            Thread thread = new Thread(() =>
            {
                try
                {
                    new Run2FlowConverter().ConvertRunsheetToFlowchart(inputFilePath, savePath, progress);
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            thread.IsBackground = true;
            // The apartment state has to be set before Start; setting it after the thread has
            // started throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Suggests the input's folder and a name built from the input's name, so an input named
        /// Tract 7.xlsx yields Tract 7 Flowchart.xlsx. The dialog adds .xlsx when the user leaves
        /// it out, asks before overwriting, and returns null on cancel.
        /// </summary>
        private string? PromptForFlowchartSavePath(string inputFilePath)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Title = "Save Generated Flowchart";
                saveFileDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                saveFileDialog.DefaultExt = "xlsx";
                saveFileDialog.AddExtension = true;
                saveFileDialog.OverwritePrompt = true;

                // Uses My Documents when GetDirectoryName returns null.
                string inputDirectory = Path.GetDirectoryName(inputFilePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string inputFileName = Path.GetFileNameWithoutExtension(inputFilePath);

                saveFileDialog.InitialDirectory = inputDirectory;
                saveFileDialog.FileName = string.IsNullOrWhiteSpace(inputFileName)
                    ? "Generated Flowchart.xlsx"
                    : inputFileName + " Flowchart.xlsx";

                return saveFileDialog.ShowDialog(this) == DialogResult.OK
                    ? saveFileDialog.FileName
                    : null;
            }
        }

        /// <summary>
        /// Returns the remembered folder when that feature is on and the folder still exists.
        /// Otherwise it returns the DefaultInputFolder setting, which defaults to My Documents and
        /// is not checked for existence here.
        /// </summary>
        private string GetInitialInputDirectory()
        {
            if (GallaLorStorage.GetSettingBool("RememberLastSelectedFolder", true))
            {
                string lastFolder = GallaLorStorage.GetSetting("LastSelectedFolder", string.Empty);

                if (!string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder))
                {
                    return lastFolder;
                }
            }

            return GallaLorStorage.GetSetting("DefaultInputFolder", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }

        private void OpenFile(string filePath)
        {
            try
            {
                // Returns silently when the path is blank or the file no longer exists, for
                // example if it was moved between saving and opening.
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return;
                }

                // UseShellExecute opens the workbook with the program associated with its
                // extension instead of starting it as an executable.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The flowchart was created, but Run2Flow could not open it automatically." + Environment.NewLine + Environment.NewLine + "File:" + Environment.NewLine + filePath + Environment.NewLine + Environment.NewLine + "Details:" + Environment.NewLine + ex.Message, "Unable to Open Flowchart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the busy text and resets the bar to a 0 to 100 range. That range is what
        /// SetProgressValue clamps against and what the final report of 100 assumes.
        /// </summary>
        private void SetProcessingStatus()
        {
            statusLabel.Text = "Please wait...";
            statusLabel.ForeColor = Color.Red;

            if (progressBar1.Style != ProgressBarStyle.Blocks)
            {
                progressBar1.Style = ProgressBarStyle.Blocks;
            }

            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;
            progressBar1.Value = 0;
        }

        /// <summary>
        /// Resets the bar the same way as the processing state but with Idle text and the default
        /// color. It runs on load, after success and in finally, so a failed run also ends here.
        /// </summary>
        private void SetIdleStatus()
        {
            statusLabel.Text = "Idle";
            statusLabel.ForeColor = SystemColors.ControlText;

            if (progressBar1.Style != ProgressBarStyle.Blocks)
            {
                progressBar1.Style = ProgressBarStyle.Blocks;
            }

            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;
            progressBar1.Value = 0;
        }

        private void SetProgressValue(int value)
        {
            // Calls from another thread are marshalled to the UI thread with a synchronous Invoke
            // and rerun there.
            if (progressBar1.InvokeRequired)
            {
                progressBar1.Invoke(() => SetProgressValue(value));
                return;
            }

            // Clamping keeps out-of-range reports from making the Value setter throw: 120 becomes
            // 100 and -5 becomes 0.
            int clampedValue = Math.Max(progressBar1.Minimum, Math.Min(progressBar1.Maximum, value));

            if (progressBar1.Style != ProgressBarStyle.Blocks)
            {
                progressBar1.Style = ProgressBarStyle.Blocks;
            }

            progressBar1.Value = clampedValue;
            // Refresh repaints the bar at once instead of waiting for the next paint message.
            progressBar1.Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and gives them their first positions and event handlers.
        /// InitializeCleanMenuLayout later moves most of them, hides closeButton and resizes the
        /// form, so these positions are not the final ones.
        /// </summary>
        private void InitializeComponent()
        {
            runsheetPathTextBox = new TextBox();
            runsheetPathLabel = new Label();
            browseButton = new Button();
            button2 = new Button();
            closeButton = new Button();
            progressLabel = new Label();
            progressBar1 = new ProgressBar();
            statusLabel = new Label();
            SuspendLayout();
            // 
            // runsheetPathTextBox
            // 
            runsheetPathTextBox.Location = new Point(223, 57);
            runsheetPathTextBox.Name = "runsheetPathTextBox";
            runsheetPathTextBox.Size = new Size(187, 23);
            runsheetPathTextBox.TabIndex = 0;
            // 
            // runsheetPathLabel
            // 
            runsheetPathLabel.AutoSize = true;
            runsheetPathLabel.Location = new Point(140, 60);
            runsheetPathLabel.Name = "runsheetPathLabel";
            runsheetPathLabel.Size = new Size(65, 15);
            runsheetPathLabel.TabIndex = 1;
            runsheetPathLabel.Text = "Select Run:";
            // 
            // browseButton
            // 
            browseButton.Location = new Point(416, 57);
            browseButton.Name = "browseButton";
            browseButton.Size = new Size(75, 23);
            browseButton.TabIndex = 2;
            browseButton.Text = "Browse";
            browseButton.UseVisualStyleBackColor = true;
            browseButton.Click += browseButton_Click;
            // 
            // button2
            // 
            button2.Location = new Point(497, 124);
            button2.Name = "button2";
            button2.Size = new Size(117, 23);
            button2.TabIndex = 3;
            button2.Text = "Create Flowchart";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // closeButton
            // 
            closeButton.Location = new Point(12, 124);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(96, 23);
            closeButton.TabIndex = 4;
            closeButton.Text = "GallaLor";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += closeButton_Click;
            // 
            // progressLabel
            // 
            progressLabel.AutoSize = true;
            progressLabel.Location = new Point(299, 99);
            progressLabel.Name = "progressLabel";
            progressLabel.Size = new Size(55, 15);
            progressLabel.TabIndex = 5;
            progressLabel.Text = "Progress:";
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(360, 95);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(254, 23);
            progressBar1.TabIndex = 6;
            // 
            // statusLabel
            // 
            statusLabel.AutoSize = true;
            statusLabel.Location = new Point(12, 99);
            statusLabel.Name = "statusLabel";
            statusLabel.Size = new Size(26, 15);
            statusLabel.TabIndex = 7;
            statusLabel.Text = "Idle";
            // 
            // Run2Flow
            // 
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(626, 159);
            Controls.Add(statusLabel);
            Controls.Add(progressBar1);
            Controls.Add(progressLabel);
            Controls.Add(closeButton);
            Controls.Add(button2);
            Controls.Add(browseButton);
            Controls.Add(runsheetPathLabel);
            Controls.Add(runsheetPathTextBox);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Run2Flow";
            Text = "Run2Flow";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Builds the Main, Applications and Help menus, then lays the existing controls out again
        /// below the strip. The strip is added after the designer controls, and BringToFront moves
        /// it to the front of the z-order.
        /// </summary>
        private void InitializeCleanMenuLayout()
        {
            MenuStrip menuStrip = new MenuStrip
            {
                Dock = DockStyle.Top
            };

            ToolStripMenuItem mainMenu = new ToolStripMenuItem("Main");
            ToolStripMenuItem updateMenuItem = new ToolStripMenuItem("Check for Updates");
            updateMenuItem.Click += (_, _) => LaunchUpdater();

            ToolStripMenuItem exitMenuItem = new ToolStripMenuItem("Exit");
            exitMenuItem.Click += (_, _) => Close();

            mainMenu.DropDownItems.Add(updateMenuItem);
            mainMenu.DropDownItems.Add(new ToolStripSeparator());
            mainMenu.DropDownItems.Add(exitMenuItem);

            ToolStripMenuItem applicationsMenu = new ToolStripMenuItem("Applications");
            ToolStripMenuItem gallaLorMenuItem = new ToolStripMenuItem("GallaLor");
            // Each application entry checks the license for its own product code before launching;
            // the GallaLor entry passes F2R.
            gallaLorMenuItem.Click += async (_, _) => await LaunchLicensedProductAsync("GallaLor", "GallaLor.exe", "F2R");

            ToolStripMenuItem galvatraMenuItem = new ToolStripMenuItem("GALVATRA");
            galvatraMenuItem.Click += async (_, _) => await LaunchLicensedProductAsync("GALVATRA", "GALVATRA.exe", "GALVATRA");

            applicationsMenu.DropDownItems.Add(gallaLorMenuItem);
            applicationsMenu.DropDownItems.Add(galvatraMenuItem);

            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Help");
            ToolStripMenuItem licenseMenuItem = new ToolStripMenuItem("License Information");
            licenseMenuItem.Click += (_, _) => ShowLicenseInformation();

            ToolStripMenuItem aboutMenuItem = new ToolStripMenuItem("About Run2Flow");
            aboutMenuItem.Click += (_, _) => MessageBox.Show(this, "Run2Flow " + ProgramConfig.AppVersion + "\n\nConverts GallaLor runsheets back into flowcharts.", "About Run2Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);

            helpMenu.DropDownItems.Add(licenseMenuItem);
            helpMenu.DropDownItems.Add(aboutMenuItem);

            menuStrip.Items.AddRange(new ToolStripItem[] { mainMenu, applicationsMenu, helpMenu });
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            menuStrip.BringToFront();

            // Clean, WinForms-style layout below the top menu.
            closeButton.Visible = false;
            runsheetPathTextBox.Location = new Point(223, 52); runsheetPathTextBox.Size = new Size(268, 23);
            runsheetPathLabel.Location = new Point(140, 55);
            browseButton.Location = new Point(497, 51);
            progressLabel.Location = new Point(140, 91);
            progressBar1.Location = new Point(223, 86); progressBar1.Size = new Size(391, 23);
            statusLabel.Location = new Point(140, 126);
            button2.Location = new Point(497, 120);
            // The client area ends 7 pixels taller than the 159 set in InitializeComponent, with
            // every control shifted below the strip.
            ClientSize = new Size(626, 166);
        }

        private void LaunchUpdater()
        {
            // A failure message from TryLaunchUpdater is shown as given. Nothing is shown on
            // success.
            if (!GallaLorProductTools.TryLaunchUpdater(out string message))
            {
                MessageBox.Show(this, message, "Run2Flow Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// This window closes only after the other product has launched. A failed license check or
        /// a failed launch leaves it open and shows a warning.
        /// </summary>
        private async Task LaunchLicensedProductAsync(string name, string exe, string productCode)
        {
            if (!await GallaLorLicenseIdentity.EnsureLicenseAllowedForProductAsync(productCode))
            {
                MessageBox.Show(this, name + " is not available for this license.", name + " License Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!GallaLorProductTools.TryLaunchProduct(name, exe, out string message))
            {
                MessageBox.Show(this, message, name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Close();
        }

        private void ShowLicenseInformation()
        {
            // Each stored value falls back to Not available when the setting is absent. The
            // entitlement line comes from the license identity call, not from storage.
            string licenseHolder = GallaLorStorage.GetSetting("LandmanName", "Not available");
            string licenseCompany = GallaLorStorage.GetSetting("LicenseCompany", "Not available");
            string licenseStatus = GallaLorStorage.GetSetting("LicenseStatus", "Not available");
            bool hasRun2Flow = GallaLorLicenseIdentity.HasRun2FlowEntitlement();

            MessageBox.Show(
                this,
                $"Licensed To: {licenseHolder}\nCompany: {licenseCompany}\nStatus: {licenseStatus}\nRun2Flow: {(hasRun2Flow ? "Active" : "Inactive")}",
                "Run2Flow License Information",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
