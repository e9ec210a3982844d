using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Must match the manifest resource name of the embedded zip; if no resource has this name,
    /// BeginInstall fails with "Embedded Talretra payload is missing."
    /// </summary>
    private const string PayloadResource = "TerraceDSP.Payload.zip";

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (SetupWizard wizard = new SetupWizard())
        {
            Application.Run(wizard);
            // 0 only when the install script exited with 0; cancelling before the install also
            // gives 1.
            return wizard.ExitCode;
        }
    }

    private sealed class SetupWizard : Form
    {
        private readonly Panel content;
        private readonly Button back;
        private readonly Button next;
        private readonly Button cancel;
        private readonly Label step;
        private readonly CheckBox replace;
        private readonly CheckBox testDriver;
        private readonly CheckBox recoveryAgent;
        private readonly Label recoveryStatus;
        private readonly ProgressBar progress;
        private readonly TextBox log;
        private readonly Label title;
        private readonly Label message;
        private readonly string staging;
        private readonly string logPath;
        private Process installer;
        private int page;
        private bool started;
        private bool finished;
        private bool succeeded;

        internal int ExitCode { get { return succeeded ? 0 : 1; } }

        internal SetupWizard()
        {
            Text = "Talretra Setup";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(720, 470);
            // A fresh GUID per run, so the staging folder starts empty, which ExtractToDirectory
            // needs because it throws on existing files.
            staging = Path.Combine(Path.GetTempPath(), "Talretra-Setup-" + Guid.NewGuid().ToString("N"));
            // Fixed once per run to the second, so every line of this run goes to one file; two
            // runs in the same second share it.
            logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talretra", "Logs", "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

            title = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 58, Font = new Font("Segoe UI", 18, FontStyle.Bold), Text = "Install Talretra", Padding = new Padding(22, 16, 0, 0) };
            step = new Label { AutoSize = false, Dock = DockStyle.Bottom, Height = 26, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(22, 0, 0, 0) };
            content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 8, 22, 8) };
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 8, 12, 8) };
            cancel = new Button { Text = "Cancel", Width = 88, Dock = DockStyle.Right };
            next = new Button { Text = "Next", Width = 88, Dock = DockStyle.Right };
            back = new Button { Text = "Back", Width = 88, Dock = DockStyle.Right, Enabled = false };
            cancel.Click += delegate { Close(); };
            next.Click += NextClicked;
            back.Click += BackClicked;
            footer.Controls.Add(cancel);
            footer.Controls.Add(next);
            footer.Controls.Add(back);
            Controls.Add(content);
            Controls.Add(title);
            Controls.Add(step);
            Controls.Add(footer);

            // Ticked by default only when the TerraceDSP folder already exists.
            replace = new CheckBox { Text = "Replace an existing Talretra installation", AutoSize = true, Checked = Directory.Exists(InstallRoot()) };
            testDriver = new CheckBox { Text = "Install the test-signed audio driver (Windows test-signing must be enabled)", AutoSize = true, Checked = true };
            recoveryAgent = new CheckBox { Text = "Enable the independent remote recovery agent", AutoSize = true, Checked = true };
            recoveryStatus = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 76, ForeColor = Color.DimGray, Padding = new Padding(0, 10, 0, 0) };
            progress = new ProgressBar { Dock = DockStyle.Top, Height = 20, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Consolas", 9) };
            message = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Padding = new Padding(0, 8, 0, 0) };
            ShowPage(0);
        }

        private static string InstallRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TerraceDSP");
        }

        /// <summary>
        /// Pages are 0 welcome, 1 recovery, 2 options, 3 installing and 4 result. The content panel
        /// is rebuilt each time, but the checkboxes are reused, so their state survives Back and
        /// Next.
        /// </summary>
        private void ShowPage(int value)
        {
            page = value;
            content.Controls.Clear();
            // Once the install has started there is no way back.
            back.Enabled = page > 0 && !started;
            cancel.Enabled = !finished;
            next.Enabled = !started;
            next.Text = page == 0 ? "Next" : (page == 1 ? "Next" : (page == 2 ? "Install" : (page == 3 ? "Installing" : "Close")));
            step.Text = page == 0 ? "Welcome" : (page == 1 ? "Remote recovery" : (page == 2 ? "Installation options" : (page == 3 ? "Installing" : "Completed")));

            if (page == 0)
            {
                title.Text = "Install Talretra";
                Label intro = new Label
                {
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 11),
                    Text = "This wizard installs the Talretra runtime, audio engine, player and recovery components.\r\n\r\nThe installer verifies the embedded payload, installs the runtime and performs a local health check before it reports success.",
                    Padding = new Padding(0, 12, 0, 0)
                };
                content.Controls.Add(intro);
                return;
            }
            if (page == 1)
            {
                title.Text = "Remote recovery permissions";
                FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 180, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                panel.Controls.Add(recoveryAgent);
                panel.Controls.Add(new Label { AutoSize = true, Height = 12 });
                recoveryStatus.Text = "The installer includes the components required for remote recovery. It will request Administrator permission for the Talretra service and private-LAN firewall rule.\r\n\r\nA test-signed driver also requires Windows test-signing to already be enabled; the installer will stop before changing the system if it is not.";
                panel.Controls.Add(recoveryStatus);
                content.Controls.Add(panel);
                Label notice = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.DimGray, Text = "Remote recovery is independent from the audio process. You may disable its scheduled agent here; this does not disable the Talretra audio service.", Padding = new Padding(0, 10, 0, 0) };
                content.Controls.Add(notice);
                return;
            }
            if (page == 2)
            {
                title.Text = "Installation options";
                FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 150, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                panel.Controls.Add(replace);
                panel.Controls.Add(new Label { AutoSize = true, Height = 12 });
                panel.Controls.Add(testDriver);
                content.Controls.Add(panel);
                Label notice = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.DimGray, Text = "Administrator permission is required. Existing application state and licence data are preserved by the payload installer during a replacement.\r\n\r\nIf the audio driver is test-signed, enable `bcdedit /set testsigning on` and reboot before this wizard. The installer now fails closed when that boot policy is missing." , Padding = new Padding(0, 10, 0, 0)};
                content.Controls.Add(notice);
                return;
            }
            if (page == 3)
            {
                title.Text = "Installing Talretra";
                progress.Visible = true;
                content.Controls.Add(log);
                content.Controls.Add(progress);
                // Guards against starting a second installer process if page 3 is shown again.
                if (!started) BeginInstall();
                return;
            }

            title.Text = succeeded ? "Talretra is installed" : "Installation failed";
            message.Text = succeeded ? "The runtime was installed and passed its local health check. You can now open the Talretra interface." : "The installation did not complete. Review the diagnostic output and run the installer again after fixing the reported issue.";
            message.ForeColor = succeeded ? Color.DarkGreen : Color.DarkRed;
            content.Controls.Add(message);
            // On failure the log stays visible and the staging path is printed, since the staging
            // folder is kept for diagnosis.
            if (!succeeded)
            {
                message.Dock = DockStyle.Top;
                message.Height = 58;
                content.Controls.Add(log);
                AppendLog("\r\nDiagnostic log: " + logPath + "\r\nTemporary files: " + staging + "\r\n");
            }
            // Overrides the earlier next.Enabled = !started, which is false here because started
            // is already true.
            next.Text = "Close";
            next.Enabled = true;
            cancel.Enabled = false;
        }

        private void NextClicked(object sender, EventArgs args)
        {
            // Next is disabled on page 3, so the final branch only closes from page 4.
            if (page == 0) ShowPage(1);
            else if (page == 1) ShowPage(2);
            else if (page == 2) ShowPage(3);
            else Close();
        }

        private void BackClicked(object sender, EventArgs args)
        {
            if (page == 1) ShowPage(0);
            else if (page == 2) ShowPage(1);
        }

        private void BeginInstall()
        {
            // Set first so OnFormClosing refuses to close until finished is set.
            started = true;
            next.Enabled = false;
            back.Enabled = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                AppendLog("Talretra Setup started " + DateTime.Now.ToString("O") + "\r\n");
                Directory.CreateDirectory(staging);
                string payload = Path.Combine(staging, "Talretra-Payload.zip");
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
                {
                    if (source == null) throw new InvalidOperationException("Embedded Talretra payload is missing.");
                    using (FileStream output = File.Create(payload)) source.CopyTo(output);
                }
                string extract = Path.Combine(staging, "payload");
                ZipFile.ExtractToDirectory(payload, extract);
                string script = Path.Combine(extract, "TerraceDSP", "install-terrace-windows-payload.ps1");
                if (!File.Exists(script)) throw new FileNotFoundException("Talretra payload installer is missing.", script);
                // With -File, the arguments after the script path are passed to the script as its
                // parameters.
                StringBuilder arguments = new StringBuilder("-NoLogo -NoProfile -ExecutionPolicy Bypass -File ");
                arguments.Append(Quote(script));
                if (testDriver.Checked) arguments.Append(" -AllowTestSignedDriver");
                if (replace.Checked) arguments.Append(" -ReplaceExisting");
                if (!recoveryAgent.Checked) arguments.Append(" -SkipRecoveryAgent");
                ProcessStartInfo info = new ProcessStartInfo("powershell.exe", arguments.ToString());
                // Redirecting output requires UseShellExecute to be false.
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                info.WorkingDirectory = extract;
                installer = new Process();
                installer.StartInfo = info;
                // Without this the Exited event is never raised and the wizard would stay on page
                // 3.
                installer.EnableRaisingEvents = true;
                installer.OutputDataReceived += OutputReceived;
                installer.ErrorDataReceived += OutputReceived;
                installer.Exited += InstallerExited;
                installer.Start();
                // The async reads may only begin after Start().
                installer.BeginOutputReadLine();
                installer.BeginErrorReadLine();
                AppendLog("Starting elevated Talretra installation...\r\n");
            }
            catch (Exception ex)
            {
                AppendLog("ERROR: " + ex + "\r\n");
                succeeded = false;
                finished = true;
                // Queued rather than called directly, so the switch to page 4 runs after
                // ShowPage(3) has returned.
                BeginInvoke(new Action(delegate { ShowPage(4); }));
            }
        }

        private void OutputReceived(object sender, DataReceivedEventArgs args)
        {
            // A null Data marks the end of a stream; empty lines are dropped as well.
            if (!string.IsNullOrEmpty(args.Data)) AppendLog(args.Data + Environment.NewLine);
        }

        private void AppendLog(string text)
        {
            // Output events can still arrive after the form is gone, and BeginInvoke on a disposed
            // form would throw.
            if (IsDisposed) return;
            // Process events arrive on pool threads; the TextBox may only be touched on the UI
            // thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { AppendLog(text); }));
                return;
            }
            log.AppendText(text);
            log.SelectionStart = log.TextLength;
            log.ScrollToCaret();
            // A log file that cannot be written must not stop the on-screen log.
            try
            {
                string directory = Path.GetDirectoryName(logPath);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                File.AppendAllText(logPath, text, Encoding.UTF8);
            }
            catch { }
        }

        private void InstallerExited(object sender, EventArgs args)
        {
            // Exited can fire before the redirected streams are drained; WaitForExit() without a
            // timeout also waits for them, so the last output lines come before the exit code
            // line.
            try { installer.WaitForExit(); } catch { }
            int code = installer == null ? 1 : installer.ExitCode;
            AppendLog("\r\nInstaller process exit code: " + code + "\r\n");
            // Only exit code 0 counts as success.
            succeeded = code == 0;
            finished = true;
            // Exited runs on a pool thread, so the page change is marshalled to the UI thread.
            BeginInvoke(new Action(delegate { ShowPage(4); }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Blocks both the Cancel button and the window's close box while the script runs.
            if (started && !finished)
            {
                MessageBox.Show(this, "Please wait until the installation finishes. The installer is running a transactional update and cannot be closed safely right now.", "Talretra Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Ends a still-running script when the form closes; HasExited can throw if the
                // process never started, hence the catch.
                if (installer != null && !installer.HasExited) installer.Kill();
            }
            catch { }
            // Staging is removed only after success; after a failure it stays, because its path is
            // shown in the log.
            if (succeeded)
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
            base.OnFormClosed(e);
        }

        private static string Quote(string value)
        {
            // Embedded double quotes are escaped with a backslash, for example a path `C:\a"b`
            // becomes `"C:\a\"b"`.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
