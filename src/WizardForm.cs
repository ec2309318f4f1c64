/*
 * Presents a borderless setup window that checks a release database folder, shows its newest
 * version and hashes, and installs that release into a chosen folder. The database is checked when
 * the form loads and again whenever a database folder is picked. The version found by the last
 * check is kept and passed with the current text box values to the install engine, which runs on a
 * worker thread and posts status text back. After a successful install, the same button either
 * launches the installed program or just closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AetherSetup
{
    /// <summary>
    /// The form has no system frame, so it paints its own outline and lets the header panel act as
    /// the title bar for dragging and closing.
    /// </summary>
    internal sealed class WizardForm : Form
    {
        private readonly InstallerEngine _engine = new InstallerEngine();
        private TextBox _txtDb, _txtDir;
        private Label _lblVersion, _lblSha, _lblStatus;
        private CheckBox _chkShortcuts, _chkLaunch;
        private ProgressBar _progress;
        private Button _btnInstall, _btnClose;
        /// <summary>
        /// Set from the last database check and null when that check failed; Install is only
        /// enabled while it holds a version.
        /// </summary>
        private string _latestVer;
        private string _installedExe;
        /// <summary>
        /// Once true, the Install button stops installing and instead finishes the wizard,
        /// optionally launching the program recorded in _installedExe.
        /// </summary>
        private bool _finished = false;
        /// <summary>
        /// The drag start is the mouse position inside the header at press time, not a screen
        /// position.
        /// </summary>
        private Point _dragStart;
        private bool _dragging = false;

        public WizardForm(string defaultDb, string defaultDir)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 470);
            BackColor = Color.FromArgb(11, 13, 19);
            ForeColor = Color.FromArgb(245, 246, 250);
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;

            BuildUi(defaultDb, defaultDir);
            // The database is checked on Load rather than here, so the window is built before the
            // first check's result replaces the placeholder text.
            Load += (s, e) => RefreshDatabase();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Color.FromArgb(55, 139, 92, 246), 1.5f))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom edges of the
                // outline inside the window; drawing to Width would clip them.
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }

        private void BuildUi(string defaultDb, string defaultDir)
        {
            // Header
            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(16, 19, 28) };
            header.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { _dragging = true; _dragStart = e.Location; } };
            // The header moves with the form, so each move shifts the form by the offset from the
            // press point. If the press was at (100, 20) and the mouse reaches (110, 25), the form
            // moves by (10, 5), which puts the press point back under the cursor.
            header.MouseMove += (s, e) => { if (_dragging) Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y); };
            header.MouseUp += (s, e) => { _dragging = false; };

            var title = new Label { Text = "Aether Browser Setup Wizard", Font = new Font("Segoe UI Semibold", 13), ForeColor = Color.White, AutoSize = true, Location = new Point(22, 10) };
            var sub = new Label { Text = "SHA-256 Verified Installer · Direct from F:\\AetherDatabase", Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(155, 162, 185), AutoSize = true, Location = new Point(23, 33) };
            // With no border, Width equals the 640-pixel client width set earlier, so the button
            // sits at x = 596, near the right edge.
            var btnX = new Button { Text = "×", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(190, 195, 210), BackColor = Color.Transparent, Size = new Size(34, 30), Location = new Point(Width - 44, 12), Font = new Font("Segoe UI", 12f), Cursor = Cursors.Hand };
            btnX.FlatAppearance.BorderSize = 0;
            // Like Cancel, which is disabled while the install runs, the header button does not
            // close the form mid-install.
            btnX.Click += (s, e) => { if (_btnClose.Enabled) Close(); };
            header.Controls.AddRange(new Control[] { title, sub, btnX });
            Controls.Add(header);

            // DB Input
            var lblDb = new Label { Text = "SHA-256 Release Database Location", ForeColor = Color.FromArgb(195, 200, 220), AutoSize = true, Location = new Point(26, 76) };
            _txtDb = new TextBox { Text = defaultDb, Location = new Point(26, 98), Width = 472, BackColor = Color.FromArgb(20, 24, 35), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var btnDbBrowse = MakeBtn("Browse...", 506, 96, 106, 26, Color.FromArgb(30, 35, 50));
            btnDbBrowse.Click += (s, e) => {
                using (var d = new FolderBrowserDialog { SelectedPath = _txtDb.Text })
                {
                    // Picking a new database folder re-runs the check so the shown version, hashes
                    // and Install state match the new folder. Typing a path into the box does not
                    // trigger a new check.
                    if (d.ShowDialog() == DialogResult.OK) { _txtDb.Text = d.SelectedPath; RefreshDatabase(); }
                }
            };

            _lblVersion = new Label { Text = "Checking release database...", Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Color.FromArgb(167, 139, 250), AutoSize = true, Location = new Point(26, 136) };
            _lblSha = new Label { Text = "SHA-256: waiting...", Font = new Font("Consolas", 8), ForeColor = Color.FromArgb(130, 140, 165), Location = new Point(26, 160), Size = new Size(588, 32) };

            // Dir Input
            var lblDir = new Label { Text = "Install Destination Folder", ForeColor = Color.FromArgb(195, 200, 220), AutoSize = true, Location = new Point(26, 204) };
            _txtDir = new TextBox { Text = defaultDir, Location = new Point(26, 226), Width = 472, BackColor = Color.FromArgb(20, 24, 35), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            var btnDirBrowse = MakeBtn("Browse...", 506, 224, 106, 26, Color.FromArgb(30, 35, 50));
            btnDirBrowse.Click += (s, e) => {
                using (var d = new FolderBrowserDialog { SelectedPath = _txtDir.Text })
                {
                    if (d.ShowDialog() == DialogResult.OK) _txtDir.Text = d.SelectedPath;
                }
            };

            _chkShortcuts = new CheckBox { Text = "Create Desktop and Start Menu shortcuts", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(220, 225, 238), Location = new Point(26, 268) };
            _chkLaunch = new CheckBox { Text = "Launch Aether Browser when setup finishes", Checked = true, AutoSize = true, ForeColor = Color.FromArgb(220, 225, 238), Location = new Point(26, 294) };

            _progress = new ProgressBar { Location = new Point(26, 344), Size = new Size(588, 12), Style = ProgressBarStyle.Continuous };
            _lblStatus = new Label { Text = "Ready to verify and install the latest release.", ForeColor = Color.FromArgb(165, 175, 198), Location = new Point(26, 364), Size = new Size(588, 36) };

            // Bottom buttons
            _btnClose = MakeBtn("Cancel", 358, 412, 100, 34, Color.FromArgb(30, 35, 50));
            _btnClose.Click += (s, e) => Close();
            _btnInstall = MakeBtn("Install Latest", 468, 412, 146, 34, Color.FromArgb(139, 92, 246));
            _btnInstall.Font = new Font("Segoe UI Semibold", 9.5f);
            _btnInstall.Click += async (s, e) => await OnInstallClick();

            Controls.AddRange(new Control[] { lblDb, _txtDb, btnDbBrowse, _lblVersion, _lblSha, lblDir, _txtDir, btnDirBrowse, _chkShortcuts, _chkLaunch, _progress, _lblStatus, _btnClose, _btnInstall });
        }

        /// <summary>
        /// Builds a flat button with a faint semi-transparent outline, used for both Browse buttons
        /// and the bottom buttons.
        /// </summary>
        private Button MakeBtn(string text, int x, int y, int w, int h, Color bg)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), BackColor = bg, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Color.FromArgb(65, 255, 255, 255);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        private void RefreshDatabase()
        {
            // Runs the check on the UI thread, so a slow read of the database folder holds up the
            // window until it returns.
            var db = _engine.VerifyDatabase(_txtDb.Text.Trim());
            if (db.Ok)
            {
                _latestVer = db.LatestVersion;
                // If the release entry is missing or has no packageSha256 key, the package hash
                // shows as empty rather than failing the refresh.
                string pkgSha = db.LatestRelease != null && db.LatestRelease.ContainsKey("packageSha256") ? Convert.ToString(db.LatestRelease["packageSha256"]) : "";
                _lblVersion.Text = "Latest Verified Release: Aether Browser v" + _latestVer;
                _lblVersion.ForeColor = Color.FromArgb(52, 211, 153);
                _lblSha.Text = "DB SHA-256: " + db.DatabaseSha256 + "\r\nPkg SHA-256: " + pkgSha;
                _btnInstall.Enabled = true;
            }
            else
            {
                _latestVer = null;
                _lblVersion.Text = "Release Database Verification Failed";
                _lblVersion.ForeColor = Color.FromArgb(248, 113, 113);
                // The engine's error text is shown in place of the hashes, so the reason for the
                // failure stays visible.
                _lblSha.Text = db.Error;
                _btnInstall.Enabled = false;
            }
        }

        private async Task OnInstallClick()
        {
            if (_finished)
            {
                // The checkbox is read again at this click, not when the install finished, and the
                // launch is skipped if the recorded program no longer exists.
                if (_chkLaunch.Checked && !string.IsNullOrEmpty(_installedExe) && File.Exists(_installedExe))
                {
                    Process.Start(new ProcessStartInfo(_installedExe) { WorkingDirectory = Path.GetDirectoryName(_installedExe) });
                }
                Close();
                return;
            }

            // Both buttons are disabled so a second install cannot start and the form cannot be
            // closed mid-run. The bar switches to marquee because no percentage is reported.
            _btnInstall.Enabled = false;
            _btnClose.Enabled = false;
            _progress.Style = ProgressBarStyle.Marquee;

            string dbDir = _txtDb.Text.Trim();
            string destDir = _txtDir.Text.Trim();
            bool shortcuts = _chkShortcuts.Checked;

            // The text boxes and checkbox are read above, on the UI thread, because the worker
            // must not touch controls. Status messages come back through BeginInvoke. The
            // IsDisposed check stops a message from being posted to a form that has already been
            // closed. An exception, such as a destination that cannot be created, is shown as a
            // failed install, so Cancel and Install are enabled again.
            InstallResult res;
            try
            {
                // _latestVer is the version from the last check, not one re-read from dbDir at
                // this moment.
                res = await Task.Run(() => _engine.InstallFromDatabase(dbDir, _latestVer, destDir, shortcuts, msg => {
                    if (!IsDisposed) BeginInvoke((Action)(() => _lblStatus.Text = msg));
                }));
            }
            catch (Exception ex)
            {
                res = new InstallResult { Error = ex.Message };
            }

            // The await resumes on the UI thread, so controls can be updated directly from here
            // on.
            _progress.Style = ProgressBarStyle.Continuous;
            _btnClose.Enabled = true;

            if (res.Ok)
            {
                _finished = true;
                _installedExe = res.InstalledExe;
                // Fills the bar, because its value was never advanced during the marquee phase.
                _progress.Value = _progress.Maximum;
                _lblStatus.Text = "Installed Aether Browser v" + res.Version + " (" + res.VerifiedFiles + " SHA-256 verified files).";
                // The label follows the checkbox state at completion, but the action on the next
                // click follows its state at that click.
                _btnInstall.Text = _chkLaunch.Checked ? "Launch Aether" : "Finish";
                _btnInstall.Enabled = true;
                _btnClose.Text = "Close";
            }
            else
            {
                // _finished stays false, so the next Install click runs the whole install again
                // with the current inputs.
                _progress.Value = 0;
                _lblStatus.Text = "Error: " + res.Error;
                _btnInstall.Enabled = true;
            }
        }
    }
}
