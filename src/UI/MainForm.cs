/*
 * Shows a Windows Forms window for testing the private key of a certificate. The key can come from
 * the Windows certificate store, from a PFX file, or from a PKCS#11 library with a slot and PIN.
 * The user sets signing, speed and run-as options, then starts inspect, signing, speed,
 * continuous, provider-health, scan or access-analysis jobs. RunJob runs each job on a thread-pool
 * task, and Report items come back through BeginInvoke into a colour-coded RichTextBox. The shared
 * fields _running and _cts allow only one job at a time. Settings are loaded and applied to the
 * controls at construction, command-line arguments are applied once the window is shown, and the
 * control values are collected and saved again when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DigitalCertificateTester.Cli;
using DigitalCertificateTester.Diagnostics;
using DigitalCertificateTester.Engine;
using DigitalCertificateTester.RunAs;
using DigitalCertificateTester.Tests;

namespace DigitalCertificateTester.UI
{
    /// <summary>
    /// Holds every control as a field so that the settings, source and option readers can reach
    /// them after Build has created them; most members must run on the UI thread because they read
    /// or write those controls.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private RadioButton rbStore, rbPfx, rbPkcs11;
        private GroupBox gbStore, gbPfx, gbPkcs11, gbInfo, gbOptions, gbSpeed, gbRunAs;
        private ComboBox cbLocation, cbStoreName, cbCertificates, cbDriver, cbTokenCerts;
        private Button btnRefresh, btnShowStore, btnPfx, btnShowPfx, btnBrowseDriver, btnScan, btnCer, btnShowP11, btnAnalyse;
        private CheckBox chkScPin;
        private TextBox txtScPin;
        private TextBox txtPfx, txtPfxPassword, txtSlot, txtPin, txtCer, txtUser, txtUserPassword;
        private Label lblInfo;
        private CheckBox chkSha1, chkSha256, chkSha384, chkSha512, chkPss, chkCms, chkTokenHash, chkReuse;
        private NumericUpDown numSize, numSeconds, numThreads, numInterval;
        private ComboBox cbIdentity, cbAccount;
        private Label lblUser, lblPassword;
        private Button btnInspect, btnRun, btnSpeed, btnContinuous, btnHealth, btnStop, btnCopy, btnSave;
        private Button btnExit;
        private RichTextBox report;
        private Label status;

        /// <summary>
        /// Shared by every control that Place and Action create; the report box uses its own
        /// Consolas font instead.
        /// </summary>
        private static readonly Font UiFont = new Font("Microsoft Sans Serif", 8.25F);
        private static readonly Font BoldFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);

        /// <summary>
        /// Loaded once in the constructor and written back in FormClosing; its Thumbprint is also
        /// read by RefreshStore and FillTokenCerts to preselect the last used certificate.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Created anew for each job in RunJob and disposed and set to null in the job's completion
        /// callback on the UI thread; Stop, a second Continuous click and FormClosing cancel it
        /// only when it is not null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True from SetBusy(true) in RunJob until the completion callback posted to the UI thread
        /// runs; RunJob, Scan and AutoScan refuse to start while it is set, and Scan's waiting task
        /// polls it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Section of the last report item written, so that AppendItem writes a bold header only
        /// when the section changes; RunJob resets it to null so the first item of each job gets a
        /// header.
        /// </summary>
        private string _lastSection;
        /// <summary>
        /// Set by RunJob for the continuous job only; SetBusy uses it to keep the Continuous button
        /// enabled as a stop toggle, and RunContinuous uses it to turn a second click into a
        /// cancel.
        /// </summary>
        private bool _continuousRunning;
        /// <summary>
        /// Library path of the last automatic scan, so that repeated Leave and selection events on
        /// the driver box do not scan the same library again; ApplyArguments clears it so that a
        /// library given on the command line is scanned.
        /// </summary>
        private string _autoScanned;

        /// <summary>
        /// Forwards an empty argument array, so ApplyArguments finds no keys and leaves the loaded
        /// settings as they are.
        /// </summary>
        public MainForm() : this(new string[0])
        {
        }

        /// <summary>
        /// The order matters: settings are loaded before Build, Apply needs the controls that Build
        /// creates, and RefreshStore then lists the store with the saved thumbprint preselected.
        /// Arguments are applied in Shown, after the window exists, so they override the saved
        /// settings.
        /// </summary>
        public MainForm(string[] args)
        {
            _settings = AppSettings.Load();
            Build();
            Apply(_settings);
            RefreshStore();
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Shown += delegate { ApplyArguments(args); };
            // Cancels a running job, then copies the current control values into the settings and
            // saves them, so the next start restores this state.
            FormClosing += delegate
            {
                if (_cts != null) _cts.Cancel();
                Collect(_settings);
                _settings.Save();
            };
        }

        // ------------------------------------------------------------------
        // layout
        // ------------------------------------------------------------------
        private static T Place<T>(Control parent, T c, int x, int y, int w, int h, string text = null) where T : Control
        {
            // A width or height of zero keeps the control's own size, which is how Lbl and the
            // AutoSize check boxes pass 0, 0.
            c.Location = new Point(x, y);
            if (w > 0 && h > 0) c.Size = new Size(w, h);
            if (text != null) c.Text = text;
            c.Font = UiFont;
            parent.Controls.Add(c);
            return c;
        }

        private static Label Lbl(Control parent, string text, int x, int y)
        {
            // Passes a zero size so Place leaves the size alone, and AutoSize then fits the label
            // to its text.
            Label l = Place(parent, new Label(), x, y, 0, 0, text);
            l.AutoSize = true;
            return l;
        }

        /// <summary>
        /// Creates all controls at fixed pixel positions and wires their events; layout is
        /// suspended until the end so the many additions do not each trigger a layout pass.
        /// </summary>
        private void Build()
        {
            SuspendLayout();
            // Dpi scaling from a 96 DPI baseline scales the fixed coordinates below on screens
            // with a higher DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Digital Certificate Tester";
            ClientSize = new Size(1220, 780);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiFont;

            // left panel with the configuration
            Panel left = new Panel { Location = new Point(6, 6), Size = new Size(468, 768), AutoScroll = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
            // The left panel scrolls when the window is shorter than its content and is anchored
            // top and bottom, so it stretches with the window height.
            Controls.Add(left);

            Lbl(left, "Select the digital certificate to be tested (only the use of its private key is tested)", 10, 6);

            rbStore = Place(left, new RadioButton { Checked = true, Font = BoldFont }, 21, 26, 190, 17,
                "Windows Certificate Store");
            gbStore = Place(left, new GroupBox(), 13, 46, 440, 104, "Certificates Available on Microsoft Store");
            Lbl(gbStore, "Certificate Store:", 9, 22);
            cbLocation = Place(gbStore, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 100, 19, 100, 21);
            // Index 1 means Local Machine; RefreshStore, ReadSource and ApplyArguments all test
            // SelectedIndex == 1 for the machine store.
            cbLocation.Items.AddRange(new object[] { "Current User", "Local Machine" });
            cbLocation.SelectedIndex = 0;
            // An editable drop-down, so a store name that is not in the list can be typed.
            cbStoreName = Place(gbStore, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 206, 19, 110, 21);
            cbStoreName.Items.AddRange(new object[] { "My", "TrustedPeople", "CA", "Root", "AddressBook",
                "TrustedPublisher" });
            cbStoreName.Text = "My";
            btnRefresh = Place(gbStore, new Button(), 322, 18, 108, 23, "Refresh");
            cbCertificates = Place(gbStore, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList },
                9, 47, 307, 21);
            btnShowStore = Place(gbStore, new Button(), 322, 46, 108, 23, "Show");
            chkScPin = Place(gbStore, new CheckBox { AutoSize = true }, 12, 77, 0, 0, "Smart Card PIN:");
            // Stays disabled until the Smart Card PIN box is checked; unchecking the box also
            // clears the PIN.
            txtScPin = Place(gbStore, new TextBox { UseSystemPasswordChar = true, Enabled = false }, 120, 75, 196, 20);

            rbPfx = Place(left, new RadioButton { Font = BoldFont }, 21, 156, 190, 17, "PFX digital certificate file");
            // The PFX and PKCS#11 groups start disabled because the store source is checked first;
            // UpdateSource enables only the group of the checked source.
            gbPfx = Place(left, new GroupBox { Enabled = false }, 13, 176, 440, 68, "PFX Certificate File");
            btnPfx = Place(gbPfx, new Button(), 8, 18, 32, 20, "...");
            txtPfx = Place(gbPfx, new TextBox(), 46, 18, 384, 20);
            Lbl(gbPfx, "PFX file password:", 8, 45);
            txtPfxPassword = Place(gbPfx, new TextBox { UseSystemPasswordChar = true }, 108, 42, 208, 20);
            btnShowPfx = Place(gbPfx, new Button(), 322, 41, 108, 23, "Show");

            rbPkcs11 = Place(left, new RadioButton { Font = BoldFont }, 22, 250, 190, 17, "PKCS#11 interface");
            gbPkcs11 = Place(left, new GroupBox { Enabled = false }, 14, 270, 440, 122, string.Empty);
            Lbl(gbPkcs11, "PKCS#11 driver path:", 9, 18);
            cbDriver = Place(gbPkcs11, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 125, 15, 257, 21);
            btnBrowseDriver = Place(gbPkcs11, new Button(), 388, 14, 42, 22, "...");
            Lbl(gbPkcs11, "Slot number:", 50, 44);
            // Slot zero by default; ReadSource and Collect fall back to 0 when this text is not a
            // number.
            txtSlot = Place(gbPkcs11, new TextBox { Text = "0" }, 125, 41, 31, 20);
            Lbl(gbPkcs11, "PIN:", 163, 44);
            txtPin = Place(gbPkcs11, new TextBox { UseSystemPasswordChar = true }, 197, 41, 185, 20);
            btnScan = Place(gbPkcs11, new Button(), 388, 39, 42, 23, "Scan");
            Lbl(gbPkcs11, "Certificate:", 9, 70);
            cbTokenCerts = Place(gbPkcs11, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 125, 67, 305, 21);
            btnCer = Place(gbPkcs11, new Button(), 9, 95, 110, 20, "Select .CER file...");
            txtCer = Place(gbPkcs11, new TextBox(), 125, 95, 197, 20);
            btnShowP11 = Place(gbPkcs11, new Button(), 328, 93, 102, 23, "Show");

            gbInfo = Place(left, new GroupBox(), 14, 396, 440, 60, "Certificate Information");
            lblInfo = Place(gbInfo, new Label(), 8, 16, 424, 42, string.Empty);

            gbOptions = Place(left, new GroupBox(), 14, 460, 440, 100, "Signing test");
            Lbl(gbOptions, "Hash algorithms:", 9, 20);
            chkSha256 = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 105, 19, 0, 0, "SHA-256");
            chkSha384 = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 177, 19, 0, 0, "SHA-384");
            chkSha512 = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 249, 19, 0, 0, "SHA-512");
            chkSha1 = Place(gbOptions, new CheckBox { AutoSize = true }, 321, 19, 0, 0, "SHA-1 (legacy)");
            Lbl(gbOptions, "Data to sign (random):", 9, 46);
            // Allows 1 to 100,000,000 bytes of random data; the value goes into both the signing
            // and the speed options.
            numSize = Place(gbOptions, new NumericUpDown { Minimum = 1, Maximum = 100000000, Value = 1024,
                ThousandsSeparator = true }, 135, 43, 90, 20);
            Lbl(gbOptions, "bytes", 231, 46);
            chkPss = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 12, 72, 0, 0, "RSA-PSS");
            chkCms = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 88, 72, 0, 0,
                "CMS fallback (legacy CSP)");
            chkTokenHash = Place(gbOptions, new CheckBox { AutoSize = true, Checked = true }, 250, 72, 0, 0,
                "Hash on the device (PKCS#11)");

            gbSpeed = Place(left, new GroupBox(), 14, 564, 440, 68, "Speed and continuous test");
            Lbl(gbSpeed, "Duration (s):", 9, 21);
            numSeconds = Place(gbSpeed, new NumericUpDown { Minimum = 1, Maximum = 3600, Value = 10 }, 80, 18, 55, 20);
            Lbl(gbSpeed, "Threads:", 145, 21);
            // Besides the speed-test thread count, this value also sets the number of PKCS#11
            // sessions in ReadSource and RunSpeed.
            numThreads = Place(gbSpeed, new NumericUpDown { Minimum = 1, Maximum = 64, Value = 1 }, 195, 18, 45, 20);
            chkReuse = Place(gbSpeed, new CheckBox { AutoSize = true, Checked = true }, 252, 19, 0, 0,
                "Reuse the opened key");
            Lbl(gbSpeed, "Continuous: sign every", 9, 45);
            numInterval = Place(gbSpeed, new NumericUpDown { Minimum = 1, Maximum = 3600, Value = 5 }, 135, 42, 55, 20);
            Lbl(gbSpeed, "seconds (unplug / replug the token to see it)", 196, 45);

            gbRunAs = Place(left, new GroupBox(), 14, 636, 440, 120, "Run the test as (a service or application " +
                "usually runs under another account)");
            Lbl(gbRunAs, "Account:", 9, 24);
            cbIdentity = Place(gbRunAs, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 70, 21, 360, 21);
            // The position of each entry is cast to RunAsIdentity in Identity(), so their order
            // must follow that enum; index 1 is the only one that enables the user name and
            // password.
            cbIdentity.Items.AddRange(new object[] { "Current user (this window)",
                "Another user (user name and password)", "LocalSystem (administrator needed)",
                "NetworkService (administrator needed)", "LocalService (administrator needed)" });
            cbIdentity.SelectedIndex = 0;
            lblUser = Lbl(gbRunAs, "User:", 9, 53);
            txtUser = Place(gbRunAs, new TextBox { Enabled = false }, 70, 50, 145, 20);
            lblPassword = Lbl(gbRunAs, "Password:", 222, 53);
            txtUserPassword = Place(gbRunAs, new TextBox { UseSystemPasswordChar = true, Enabled = false },
                282, 50, 148, 20);
            Lbl(gbRunAs, "Who can read the key file:", 9, 88);
            // Editable, so any account name can be typed; AnalyseAccess checks the key file's
            // permissions for this name.
            cbAccount = Place(gbRunAs, new ComboBox { DropDownStyle = ComboBoxStyle.DropDown }, 160, 85, 210, 21);
            cbAccount.Items.AddRange(new object[] { "IIS AppPool\\DefaultAppPool", "IIS AppPool\\TSAPool",
                @"NT AUTHORITY\NETWORK SERVICE", @"NT AUTHORITY\LOCAL SERVICE", @"NT AUTHORITY\SYSTEM" });
            // The action buttons sit directly on the form under the report, anchored to the
            // bottom, so they move with the lower edge when the window is resized.
            btnAnalyse = Place(gbRunAs, new Button(), 376, 84, 54, 23, "Analyse");

            // report
            report = new RichTextBox
            {
                Location = new Point(482, 6),
                Size = new Size(732, 704),
                ReadOnly = true,
                BackColor = SystemColors.Window,
                Font = new Font("Consolas", 9.0F),
                WordWrap = true,
                BorderStyle = BorderStyle.FixedSingle,
                DetectUrls = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(report);

            btnInspect = Action("Inspect key", 482, 718, 84, AnchorStyles.Bottom | AnchorStyles.Left);
            btnRun = Action("Run tests", 572, 718, 84, AnchorStyles.Bottom | AnchorStyles.Left);
            btnSpeed = Action("Speed test", 662, 718, 84, AnchorStyles.Bottom | AnchorStyles.Left);
            btnContinuous = Action("Continuous", 752, 718, 84, AnchorStyles.Bottom | AnchorStyles.Left);
            btnHealth = Action("Provider health", 842, 718, 100, AnchorStyles.Bottom | AnchorStyles.Left);
            btnStop = Action("Stop", 948, 718, 56, AnchorStyles.Bottom | AnchorStyles.Left);
            // Enabled only while a job runs; SetBusy switches it.
            btnStop.Enabled = false;
            btnCopy = Action("Copy report", 1012, 718, 90, AnchorStyles.Bottom | AnchorStyles.Right);
            btnSave = Action("Save report", 1108, 718, 90, AnchorStyles.Bottom | AnchorStyles.Right);
            btnExit = Action("Exit", 1230, 738, 0, AnchorStyles.Bottom | AnchorStyles.Right);
            // Zero width, placed at x 1230 beyond the 1220-pixel client width, and hidden; no
            // event is wired to it.
            btnExit.Visible = false;

            status = new Label { Location = new Point(482, 750), Size = new Size(732, 18),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Font = UiFont,
                Text = "Ready." };
            Controls.Add(status);

            // events
            rbStore.CheckedChanged += delegate { UpdateSource(); };
            rbPfx.CheckedChanged += delegate { UpdateSource(); };
            // Choosing the PKCS#11 source starts an automatic scan of the selected library for
            // certificates that are visible without a PIN.
            rbPkcs11.CheckedChanged += delegate { UpdateSource(); if (rbPkcs11.Checked) AutoScan(); };
            cbDriver.SelectedIndexChanged += delegate { AutoScan(); };
            // Leave covers a path typed by hand, which raises no SelectedIndexChanged; AutoScan
            // skips a library it has already scanned.
            cbDriver.Leave += delegate { AutoScan(); };
            cbLocation.SelectedIndexChanged += delegate { RefreshStore(); };
            cbStoreName.SelectedIndexChanged += delegate { RefreshStore(); };
            btnRefresh.Click += delegate { RefreshStore(); };
            cbCertificates.SelectedIndexChanged += delegate { UpdateInfo(); };
            // Unchecking also clears the typed PIN, so ReadSource cannot send a PIN that is no
            // longer shown as in use.
            chkScPin.CheckedChanged += delegate { txtScPin.Enabled = chkScPin.Checked; if (!chkScPin.Checked) txtScPin.Text = string.Empty; };
            btnShowStore.Click += delegate { ShowCertificate((cbCertificates.SelectedItem as CertItem)?.Certificate); };
            btnPfx.Click += delegate { BrowsePfx(); };
            btnShowPfx.Click += delegate { ShowPfx(); };
            btnBrowseDriver.Click += delegate { BrowseDriver(); };
            btnScan.Click += delegate { Scan(); };
            btnCer.Click += delegate { BrowseCer(); };
            cbTokenCerts.SelectedIndexChanged += delegate { UpdateInfo(); };
            btnShowP11.Click += delegate
            {
                // Prefers the certificate picked from the token scan and falls back to the .CER
                // file; ShowCertificate reports when neither gives a certificate.
                ShowCertificate(TokenCertificateSelected()?.Certificate ?? LoadCerFile());
            };
            // Only "Another user" (index 1) needs a user name and password; the service accounts
            // and the current user do not.
            cbIdentity.SelectedIndexChanged += delegate { bool u = cbIdentity.SelectedIndex == 1;
                txtUser.Enabled = u; txtUserPassword.Enabled = u; };
            btnInspect.Click += delegate { Inspect(); };
            btnRun.Click += delegate { RunTests(); };
            btnSpeed.Click += delegate { RunSpeed(); };
            btnContinuous.Click += delegate { RunContinuous(); };
            // Provider health goes straight to RunJob instead of Execute, so it always runs as the
            // current user whatever account is chosen.
            btnHealth.Click += delegate { RunJob("Provider health", (r, t) => ProviderHealth.CheckAll(r, false)); };
            btnAnalyse.Click += delegate { AnalyseAccess(); };
            // Cancelling only signals the token; the job stops when its code observes the token or
            // finishes.
            btnStop.Click += delegate { if (_cts != null) _cts.Cancel(); };
            // Clipboard.SetText rejects an empty string, hence the length check.
            btnCopy.Click += delegate { if (report.TextLength > 0) Clipboard.SetText(report.Text); };
            btnSave.Click += delegate { SaveReport(); };

            ToolTip tip = new ToolTip { AutoPopDelay = 20000 };
            tip.SetToolTip(btnScan, "Searches the token for the installed certificates and shows the token " +
                "details. The certificates that the token shows without a PIN are also found automatically " +
                "when the library is selected. With a PIN typed, the token is searched after the login too " +
                "(tokens that hide their certificates).");
            tip.SetToolTip(cbTokenCerts, "The certificates installed on the token (found by the scan).");
            tip.SetToolTip(btnCer, "Alternative: select the certificate file (.CER) when the token does " +
                "not show its certificates.");

            // Runs after the driver box exists and before Apply, so a saved non-empty library path
            // replaces the first driver found here.
            FindDrivers();
            ResumeLayout(true);
        }

        private Button Action(string text, int x, int y, int w, AnchorStyles anchor)
        {
            // Action buttons are 26 pixels high and go on the form itself, not on the left panel.
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 26),
                Font = UiFont, Anchor = anchor };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Reads arguments as "/key value" or "-key value" pairs, case-insensitively, and applies
        /// only those that change the source. For example, {"/gui", "/pfx", "a.pfx", "/password",
        /// "x"} skips gui and maps pfx to a.pfx and password to x. A key in the last position has
        /// no value and is dropped, and a repeated key keeps its last value.
        /// </summary>
        private void ApplyArguments(string[] args)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i].TrimStart('/', '-');
                // Only "gui" stands alone; any other key takes the next argument as its value,
                // even when that argument starts with a slash.
                if (!key.Equals("gui", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    map[key] = args[++i];
            }

            string v;
            // The thumbprint is stored only in the settings, where RefreshStore and FillTokenCerts
            // use it to preselect the matching certificate.
            if (map.TryGetValue("thumbprint", out v)) _settings.Thumbprint = v;
            // A PKCS#11 library takes precedence: when it is present, the pfx and store arguments
            // are ignored.
            if (map.TryGetValue("pkcs11", out v))
            {
                cbDriver.Text = v;
                if (map.TryGetValue("slot", out v)) txtSlot.Text = v;
                if (map.TryGetValue("pin", out v)) txtPin.Text = v;
                // Clearing the record of the last scan makes the automatic scan run even when the
                // same library was already scanned during Apply.
                _autoScanned = null;
                // If the PKCS#11 source is already checked, setting Checked raises no
                // CheckedChanged event, so the scan is forced directly; otherwise checking the
                // source triggers the scan through its event.
                if (rbPkcs11.Checked) AutoScan(true);
                else rbPkcs11.Checked = true;
                return;
            }
            if (map.TryGetValue("pfx", out v))
            {
                rbPfx.Checked = true;
                txtPfx.Text = v;
                if (map.TryGetValue("password", out v)) txtPfxPassword.Text = v;
            }
            else if (map.TryGetValue("store", out v))
            {
                rbStore.Checked = true;
                string[] p = v.Split('\\');
                // Splits a value such as "LocalMachine\My" into location and store: any location
                // starting with "Local" selects index 1 and anything else selects Current User; a
                // value without a backslash keeps the current store name.
                cbLocation.SelectedIndex = p[0].StartsWith("Local", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                if (p.Length > 1) cbStoreName.Text = p[1];
                // Giving a smart card PIN also checks its box, so ReadSource makes the source a
                // smart card.
                if (map.TryGetValue("scpin", out v)) { chkScPin.Checked = true; txtScPin.Text = v; }
                // Lists the store again so that the final location, store name and any thumbprint
                // from the arguments are all used for the listing and the preselection.
                RefreshStore();
            }
        }

        /// <summary>
        /// Copies saved settings into the controls. A SourceKind of 1 checks PFX, 2 checks PKCS#11,
        /// and any other value checks the store.
        /// </summary>
        private void Apply(AppSettings s)
        {
            (s.SourceKind == 1 ? rbPfx : s.SourceKind == 2 ? rbPkcs11 : rbStore).Checked = true;
            cbLocation.SelectedIndex = s.StoreLocation;
            cbStoreName.Text = s.StoreName;
            txtPfx.Text = s.PfxPath;
            // An empty saved library keeps the first driver that FindDrivers found.
            if (s.Pkcs11Library.Length > 0) cbDriver.Text = s.Pkcs11Library;
            txtSlot.Text = s.Slot.ToString();
            txtCer.Text = s.CertificateFile;
            chkSha1.Checked = s.Sha1; chkSha256.Checked = s.Sha256; chkSha384.Checked = s.Sha384;
            chkSha512.Checked = s.Sha512;
            // Values saved outside a control's range are clamped rather than rejected, because
            // assigning an out-of-range value to a NumericUpDown throws.
            numSize.Value = Clamp(numSize, s.DataSize);
            chkPss.Checked = s.Pss; chkCms.Checked = s.Cms; chkTokenHash.Checked = s.TokenHash;
            numSeconds.Value = Clamp(numSeconds, s.SpeedSeconds);
            numThreads.Value = Clamp(numThreads, s.SpeedThreads);
            chkReuse.Checked = s.ReuseKey;
            numInterval.Value = Clamp(numInterval, s.Interval);
            // A saved identity beyond the list is clamped to the last entry, and a negative one to
            // the first.
            cbIdentity.SelectedIndex = Math.Max(0, Math.Min(cbIdentity.Items.Count - 1, s.Identity));
            txtUser.Text = s.User;
            cbAccount.Text = s.Account;
            // Called again at the end so that the enabled groups and the information label reflect
            // all the values just applied.
            UpdateSource();
        }

        /// <summary>
        /// Limits v to the control's Minimum and Maximum; for example, a saved data size of 0
        /// becomes 1, and 200 threads becomes 64.
        /// </summary>
        private static decimal Clamp(NumericUpDown n, int v)
        {
            return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        }

        /// <summary>
        /// Mirrors Apply, turning the controls back into settings values for saving when the form
        /// closes.
        /// </summary>
        private void Collect(AppSettings s)
        {
            s.SourceKind = rbPfx.Checked ? 1 : rbPkcs11.Checked ? 2 : 0;
            s.StoreLocation = cbLocation.SelectedIndex < 0 ? 0 : cbLocation.SelectedIndex;
            s.StoreName = cbStoreName.Text;
            // Prefers the selected store certificate, then the selected token certificate, and
            // otherwise keeps the previous thumbprint. The token branch needs no null check on
            // Certificate because FillTokenCerts adds only items that have one.
            s.Thumbprint = (cbCertificates.SelectedItem as CertItem)?.Certificate?.Thumbprint
                ?? TokenCertificateSelected()?.Certificate.Thumbprint
                ?? s.Thumbprint;
            s.PfxPath = txtPfx.Text;
            s.Pkcs11Library = cbDriver.Text;
            int slot;
            // A slot that is not a number is saved as 0.
            s.Slot = int.TryParse(txtSlot.Text, out slot) ? slot : 0;
            s.CertificateFile = txtCer.Text;
            s.Sha1 = chkSha1.Checked; s.Sha256 = chkSha256.Checked; s.Sha384 = chkSha384.Checked;
            s.Sha512 = chkSha512.Checked;
            s.DataSize = (int)numSize.Value;
            s.Pss = chkPss.Checked; s.Cms = chkCms.Checked; s.TokenHash = chkTokenHash.Checked;
            s.SpeedSeconds = (int)numSeconds.Value;
            s.SpeedThreads = (int)numThreads.Value;
            s.ReuseKey = chkReuse.Checked;
            s.Interval = (int)numInterval.Value;
            s.Identity = cbIdentity.SelectedIndex;
            s.User = txtUser.Text;
            s.Account = cbAccount.Text;
        }

        // ------------------------------------------------------------------
        // sources
        // ------------------------------------------------------------------
        private void UpdateSource()
        {
            // Only the group of the checked source can be edited; the two others are disabled but
            // keep their values.
            gbStore.Enabled = rbStore.Checked;
            gbPfx.Enabled = rbPfx.Checked;
            gbPkcs11.Enabled = rbPkcs11.Checked;
            // The access analyser works with the file of a software key: a token has no such file.
            btnAnalyse.Enabled = !rbPkcs11.Checked;
            UpdateInfo();
        }

        /// <summary>
        /// Lists the certificates of the chosen store, sorted by simple name, behind a placeholder
        /// entry, and reselects the current choice or else the saved thumbprint.
        /// </summary>
        private void RefreshStore()
        {
            // The thumbprint to keep is read before Items.Clear drops the selection.
            string keep = (cbCertificates.SelectedItem as CertItem)?.Certificate?.Thumbprint ?? _settings.Thumbprint;
            cbCertificates.Items.Clear();
            // The placeholder has no certificate; ReadSource rejects it and UpdateInfo shows
            // nothing for it.
            cbCertificates.Items.Add(new CertItem { Text = "<No certificate selected>" });
            try
            {
                foreach (X509Certificate2 c in CertificateLoader
                    .ListStore(cbLocation.SelectedIndex == 1, cbStoreName.Text, true)
                    .OrderBy(x => x.GetNameInfo(X509NameType.SimpleName, false)))
                {
                    string name = c.GetNameInfo(X509NameType.SimpleName, false);
                    // An item reads "name - key algorithm - valid until yyyy-MM-dd", with " -
                    // EXPIRED" appended when NotAfter is earlier than the local time now.
                    string tail = c.NotAfter < DateTime.Now ? " - EXPIRED" : string.Empty;
                    cbCertificates.Items.Add(new CertItem
                    {
                        Certificate = c,
                        Text = name + " - " + new Oid(c.GetKeyAlgorithm()).FriendlyName
                               + " - valid until " + c.NotAfter.ToString("yyyy-MM-dd") + tail
                    });
                }
                int select = 0;
                // Starts at 1 to skip the placeholder, whose Certificate is null; if several
                // entries match, the last one is selected, and with no match the placeholder stays
                // selected.
                for (int i = 1; i < cbCertificates.Items.Count; i++)
                    if (string.Equals(((CertItem)cbCertificates.Items[i]).Certificate.Thumbprint, keep,
                        StringComparison.OrdinalIgnoreCase)) select = i;
                cbCertificates.SelectedIndex = select;
                AutoWidth(cbCertificates);
            }
            catch (Exception ex)
            {
                // Selecting the placeholder fires UpdateInfo, which empties the label, so the
                // error text is written only after this step.
                cbCertificates.SelectedIndex = 0;
                lblInfo.Text = "The store cannot be read: " + ex.Message
                    + "\r\nThe account of this window must be allowed to read the certificate store.";
            }
        }

        /// <summary>
        /// Widens only the drop-down list, never the box itself: it takes the widest item's text
        /// width plus a scroll bar and 8 pixels, capped at 900.
        /// </summary>
        private static void AutoWidth(ComboBox cb)
        {
            int width = cb.Width;
            foreach (object o in cb.Items)
                width = Math.Max(width, TextRenderer.MeasureText(o.ToString(), cb.Font).Width
                    + SystemInformation.VerticalScrollBarWidth + 8);
            cb.DropDownWidth = Math.Min(width, 900);
        }

        /// <summary>
        /// Pairs a store certificate with its display text; the combo box shows the Text through
        /// ToString.
        /// </summary>
        private sealed class CertItem
        {
            public X509Certificate2 Certificate;
            public string Text;
            public override string ToString() { return Text; }
        }

        private TokenCertificate TokenCertificateSelected()
        {
            // Returns null when nothing is selected or the list is empty after a failed scan.
            return cbTokenCerts.SelectedItem as TokenCertificate;
        }

        /// <summary>
        /// Any load failure, as well as an empty path, yields null, which callers treat as "no
        /// certificate".
        /// </summary>
        private X509Certificate2 LoadCerFile()
        {
            try
            {
                return string.IsNullOrEmpty(txtCer.Text) ? null : new X509Certificate2(txtCer.Text);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Fills the information label with the certificate of the active source and, for a store
        /// certificate, with its key provider details.
        /// </summary>
        private void UpdateInfo()
        {
            X509Certificate2 c = null;
            if (rbStore.Checked) c = (cbCertificates.SelectedItem as CertItem)?.Certificate;
            else if (rbPkcs11.Checked) c = TokenCertificateSelected()?.Certificate ?? LoadCerFile();
            if (c == null)
            {
                // A PFX source is not opened here, so the label only says when it will be loaded;
                // for other sources with no certificate the label is cleared.
                lblInfo.Text = rbPfx.Checked ? "The PFX file is loaded when the test runs (nothing is opened " +
                    "until then)." : string.Empty;
                return;
            }
            var sb = new StringBuilder();
            sb.Append("Issued to: ").Append(c.GetNameInfo(X509NameType.SimpleName, false));
            sb.Append(", Issued by: ").Append(c.GetNameInfo(X509NameType.SimpleName, true));
            sb.Append(", Valid until: ").Append(c.NotAfter.ToString("yyyy-MM-dd"));
            sb.Append("\r\nKey: ").Append(new Oid(c.GetKeyAlgorithm()).FriendlyName);
            if (rbStore.Checked)
            {
                try
                {
                    NativeMethods.CRYPT_KEY_PROV_INFO info;
                    // Provider type 0 in CRYPT_KEY_PROV_INFO marks a CNG key storage provider, and
                    // any other value marks a legacy CSP; the CRYPT_MACHINE_KEYSET flag tells a
                    // machine key from a user key.
                    if (NativeMethods.TryGetKeyProvInfo(c, out info))
                        sb.Append(", ").Append(info.dwProvType == 0 ? "KSP" : "CSP").Append(": ")
                          .Append(info.pwszProvName)
                          .Append((info.dwFlags & NativeMethods.CRYPT_MACHINE_KEYSET) != 0
                              ? " (machine key)" : " (user key)");
                    else sb.Append(", no key provider information");
                }
                catch (Exception) { }
            }
            else sb.Append(", the key is on the PKCS#11 device");
            lblInfo.Text = sb.ToString();
        }

        private void ShowCertificate(X509Certificate2 c)
        {
            if (c == null)
            {
                MessageBox.Show(this, "Select a certificate first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Passing the form's handle makes the system certificate dialog owned by this window.
            try { X509Certificate2UI.DisplayCertificate(c, Handle); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BrowsePfx()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "Digital certificate files|*.pfx;*.p12|All files|*.*",
                       Title = "Select the PFX file" })
                if (d.ShowDialog(this) == DialogResult.OK) txtPfx.Text = d.FileName;
        }

        /// <summary>
        /// Opens the PFX with the typed password only to show its certificate, and reports a
        /// failure in a message box using ErrorExplainer's summary instead of adding it to the
        /// report.
        /// </summary>
        private void ShowPfx()
        {
            try
            {
                string file;
                ShowCertificate(CertificateLoader.LoadPfx(txtPfx.Text, txtPfxPassword.Text, out file));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ErrorExplainer.Explain(ex).Summary, "PFX", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void BrowseDriver()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "PKCS#11 libraries|*.dll|All files|*.*",
                       Title = "Select the PKCS#11 library of the device" })
                if (d.ShowDialog(this) == DialogResult.OK) cbDriver.Text = d.FileName;
        }

        private void BrowseCer()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "Certificate files|*.cer;*.crt;*.pem|All files|*.*",
                       Title = "Select the certificate file (.CER) of the key" })
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    txtCer.Text = d.FileName;
                    UpdateInfo();
                }
        }

        /// <summary>
        /// Fills the driver list with PKCS#11 libraries found under common names in common folders,
        /// keeping only those whose bitness matches this process, because a process cannot load a
        /// DLL of the other bitness.
        /// </summary>
        private void FindDrivers()
        {
            string[] names = { "eTPKCS11.dll", "IDPrimePKCS11.dll", "opensc-pkcs11.dll", "cryptoki.dll",
                "cknfast.dll", "ykcs11.dll", "softhsm2-x64.dll", "softhsm2.dll", "aetpkss1.dll", "cmP11.dll",
                "acpkcs211.dll", "pkcs11.dll", "libcs2_pkcs11.dll", "eps2003csp11.dll", "SignatureP11.dll",
                "AWPKCS.dll" };
            // On a 32-bit system the System and SystemX86 folders can be the same, so Distinct
            // prevents checking the same folder twice.
            List<string> dirs = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                @"C:\SoftHSM2\lib", @"C:\Program Files\SoftHSM2\lib",
                @"C:\Program Files\OpenSC Project\OpenSC\pkcs11",
                @"C:\Program Files\SafeNet\Authentication\SAC\x64",
                @"C:\Program Files\Yubico\Yubico PIV Tool\bin"
            };
            string env = Environment.GetEnvironmentVariable("SOFTHSM2_LIB");
            // A SOFTHSM2_LIB path is listed first and without the existence and bitness checks
            // applied to the other candidates.
            if (!string.IsNullOrEmpty(env)) cbDriver.Items.Add(env);
            foreach (string d in dirs.Distinct())
                foreach (string n in names)
                    try
                    {
                        string path = Path.Combine(d, n);
                        if (File.Exists(path) && ProviderHealth.Bitness(path).StartsWith(
                            Environment.Is64BitProcess ? "64" : "32") && !cbDriver.Items.Contains(path))
                            cbDriver.Items.Add(path);
                    }
                    catch (Exception) { }
            // Selects the first library found only when nothing is typed yet; Apply later replaces
            // it with a saved library.
            if (cbDriver.Text.Length == 0 && cbDriver.Items.Count > 0) cbDriver.SelectedIndex = 0;
        }

        // ------------------------------------------------------------------
        // actions
        // ------------------------------------------------------------------
        private KeySourceSettings ReadSource()
        {
            KeySourceSettings s = new KeySourceSettings();
            if (rbPfx.Checked)
            {
                s.Kind = SourceKind.Pfx;
                s.PfxPath = txtPfx.Text.Trim();
                s.PfxPassword = txtPfxPassword.Text;
                if (s.PfxPath.Length == 0) throw new InvalidOperationException("Select the PFX file.");
            }
            else if (rbPkcs11.Checked)
            {
                s.Kind = SourceKind.Pkcs11;
                s.Pkcs11Library = cbDriver.Text.Trim();
                s.Pkcs11Pin = txtPin.Text;
                int slot;
                // A negative or non-numeric slot becomes slot 0.
                s.Slot = int.TryParse(txtSlot.Text, out slot) && slot >= 0 ? slot : 0;
                s.CertificateFile = txtCer.Text.Trim();
                s.Sessions = (int)numThreads.Value;
                TokenCertificate tc = TokenCertificateSelected();
                // A certificate picked from the scan also fixes the slot it was found in, and that
                // slot is written back into the slot box so the form shows the slot actually used.
                if (tc != null)
                {
                    s.Thumbprint = tc.Certificate.Thumbprint;
                    s.Slot = tc.SlotIndex;
                    txtSlot.Text = tc.SlotIndex.ToString();
                }
                if (s.Pkcs11Library.Length == 0)
                    throw new InvalidOperationException("Select the PKCS#11 library of the device.");
                // The key is identified either by a scanned certificate or by a .CER file, and at
                // least one of them is required.
                if (tc == null && s.CertificateFile.Length == 0)
                    throw new InvalidOperationException("Click Scan and select the certificate of the token, " +
                        "or select its .CER file.");
            }
            else
            {
                s.Kind = SourceKind.WindowsStore;
                s.LocalMachine = cbLocation.SelectedIndex == 1;
                s.StoreName = cbStoreName.Text;
                CertItem i = cbCertificates.SelectedItem as CertItem;
                if (i == null || i.Certificate == null)
                    throw new InvalidOperationException("Select a certificate from the Windows certificate store.");
                s.Thumbprint = i.Certificate.Thumbprint;
                // The source becomes a smart card whenever the PIN box is checked, even with an
                // empty PIN, because an empty text box still gives a non-null string.
                s.SmartCardPin = chkScPin.Checked ? txtScPin.Text : null;
                if (s.SmartCardPin != null) s.Kind = SourceKind.SmartCard;
            }
            return s;
        }

        /// <summary>
        /// Builds the signing options; hash OIDs are added in the fixed order SHA-256, SHA-384,
        /// SHA-512, SHA-1, whatever order the boxes were checked in.
        /// </summary>
        private TestOptions ReadOptions()
        {
            TestOptions o = new TestOptions();
            o.DataSize = (int)numSize.Value;
            o.RsaPss = chkPss.Checked;
            o.CmsFallback = chkCms.Checked;
            o.TokenHash = chkTokenHash.Checked;
            o.HashOids = new List<string>();
            if (chkSha256.Checked) o.HashOids.Add("2.16.840.1.101.3.4.2.1");
            if (chkSha384.Checked) o.HashOids.Add("2.16.840.1.101.3.4.2.2");
            if (chkSha512.Checked) o.HashOids.Add("2.16.840.1.101.3.4.2.3");
            if (chkSha1.Checked) o.HashOids.Add("1.3.14.3.2.26");
            if (o.HashOids.Count == 0) throw new InvalidOperationException("Select at least one hash algorithm.");
            return o;
        }

        /// <summary>
        /// Returns the first checked hash in that fixed order; for example, with only SHA-512 and
        /// SHA-1 checked it gives the SHA-512 OID. It throws, as ReadOptions does, when no hash is
        /// checked.
        /// </summary>
        private string FirstHash()
        {
            TestOptions o = ReadOptions();
            return o.HashOids.First();
        }

        /// <summary>
        /// Switches the action buttons for a running or finished job. During a continuous run the
        /// Continuous button stays enabled and is relabelled so it can stop the run.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _running = busy;
            btnInspect.Enabled = btnRun.Enabled = btnSpeed.Enabled = btnHealth.Enabled =
                btnScan.Enabled = btnAnalyse.Enabled = !busy;
            btnContinuous.Enabled = !busy || _continuousRunning;
            btnContinuous.Text = _continuousRunning ? "Stop continuous" : "Continuous";
            btnStop.Enabled = busy;
            UseWaitCursor = false;
        }

        /// <summary>
        /// Starts job on a thread-pool task with a new report and cancellation source, unless
        /// another job is running. Report items are streamed into the window through OnItem. When
        /// the task ends, the busy state is cleared and a summary is posted to the UI thread.
        /// </summary>
        private void RunJob(string name, Action<Report, CancellationToken> job, bool continuous = false)
        {
            if (_running) return;
            report.Clear();
            _lastSection = null;
            // Set before SetBusy so that SetBusy already labels the Continuous button correctly.
            _continuousRunning = continuous;
            SetBusy(true);
            status.Text = "Running: " + name + "...";
            Report r = new Report();
            r.ItemAdded += OnItem;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            Task.Run(delegate
            {
                try { job(r, token); }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    ErrorExplainer.AddTo(r, "Error", "The test could not run", ex, Level.Error);
                }
                finally
                {
                    // The completion work goes back to the UI thread because it touches controls
                    // and _cts, both of which belong to that thread.
                    BeginInvoke(new Action(delegate
                    {
                        _continuousRunning = false;
                        SetBusy(false);
                        _cts.Dispose();
                        _cts = null;
                        // Counts the report's items by level, for example "Speed test finished: 3
                        // OK, 1 warning(s), 0 failure(s).".
                        status.Text = name + " finished: " + r.Count(Level.Ok) + " OK, " + r.Count(Level.Warn)
                            + " warning(s), " + r.Count(Level.Error) + " failure(s).";
                    }));
                }
            });
        }

        /// <summary>
        /// Returns false after showing ReadSource's message when the source is incomplete, so
        /// callers can simply return.
        /// </summary>
        private bool Prepare(out KeySourceSettings source)
        {
            source = null;
            try { source = ReadSource(); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        private RunAsIdentity Identity()
        {
            // Casts the identity list index to RunAsIdentity; an index of -1 (no selection)
            // becomes 0.
            return (RunAsIdentity)Math.Max(0, cbIdentity.SelectedIndex);
        }

        /// <summary>
        /// Runs a job either in this process or, for another identity, through RunAsRunner with the
        /// given command and options turned into arguments.
        /// </summary>
        private void Execute(string name, string command, KeySourceSettings source, TestOptions to,
            SpeedOptions so, Action<Report, CancellationToken> local)
        {
            // The identity, user and password are read here on the UI thread, because the job
            // delegate runs on a worker thread and must not read controls.
            RunAsIdentity id = Identity();
            string user = txtUser.Text, password = txtUserPassword.Text;
            RunJob(name, delegate(Report r, CancellationToken t)
            {
                if (id == RunAsIdentity.Current)
                {
                    local(r, t);
                    return;
                }
                Dictionary<string, string> extra;
                string cmd = RunAsRunner.BuildArguments(source, command, to, so, out extra);
                // The time limit is 180 plus the speed test's seconds: a 10-second speed test gets
                // 190, and commands without speed options get 180.
                int limit = (so != null ? so.Seconds : 0) + 180;
                RunAsRunner.Run(id, user, password, cmd, extra, limit,
                    i => r.Add(i.Section, i.Name, i.Value, i.Level), t);
            });
        }

        private void RunTests()
        {
            KeySourceSettings source;
            if (!Prepare(out source)) return;
            TestOptions options;
            // Invalid options are shown in a dialog before any job starts, so the report from the
            // previous run stays on screen.
            try { options = ReadOptions(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Execute("Signing tests", "test", source, options, null,
                (r, t) => SignatureTests.Run(source, options, r));
        }

        private void RunSpeed()
        {
            KeySourceSettings source;
            if (!Prepare(out source)) return;
            SpeedOptions so;
            try
            {
                so = new SpeedOptions { HashOid = FirstHash(), DataSize = (int)numSize.Value,
                    Seconds = (int)numSeconds.Value, Threads = (int)numThreads.Value,
                    ReuseKey = chkReuse.Checked };
                // Every speed-test thread gets its own session, whatever the source kind.
                source.Sessions = so.Threads;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Execute("Speed test", "speed", source, null, so,
                (r, t) => SpeedTest.Run(source, so, r, t));
        }

        private void RunContinuous()
        {
            // While a continuous run is active, the button works as Stop: it only cancels and
            // starts nothing.
            if (_continuousRunning) { if (_cts != null) _cts.Cancel(); return; }
            KeySourceSettings source;
            if (!Prepare(out source)) return;
            // The continuous test is only run in this window's process; another account must use
            // the command line shown in the message.
            if (Identity() != RunAsIdentity.Current)
            {
                MessageBox.Show(this, "The continuous test runs in this window, with the current user. Run it " +
                    "from the command line under another account:\r\n\r\nDigital Certificate Tester.exe ... " +
                    "/continuous /interval 5 /seconds 600", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string hash;
            try { hash = FirstHash(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int interval = (int)numInterval.Value;
            // Passing true keeps the Continuous button enabled during the run so that it can
            // cancel it.
            RunJob("Continuous test", (r, t) => ContinuousTest.Run(source, hash, interval, 0, r, t), true);
        }

        private void Inspect()
        {
            KeySourceSettings source;
            if (!Prepare(out source)) return;
            // Inspecting goes through Execute, so it can run under another account like the tests
            // do.
            Execute("Inspect key", "inspect", source, null, null, (r, t) => CliMain.Inspect(source, r));
        }

        /// <summary>
        /// Runs a full scan of the library, with the typed PIN, as a normal job whose items go to
        /// the report, then fills the token certificate list with what it found.
        /// </summary>
        private void Scan()
        {
            string library = cbDriver.Text.Trim();
            if (library.Length == 0)
            {
                MessageBox.Show(this, "Select the PKCS#11 library of the device first.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_running) return;
            List<TokenCertificate> found = null;
            string pin = txtPin.Text;
            // found is assigned by the job on its worker thread and read later by the waiting
            // task.
            RunJob("Scan", (r, t) => found = Pkcs11Inspector.Scan(library, r, pin), false);
            Task.Run(delegate
            {
                while (_running) Thread.Sleep(100);
                BeginInvoke(new Action(delegate { FillTokenCerts(found); }));
            });
        }

        /// <summary>
        /// Refills the token certificate list, leaving it empty when found is null, and adds only
        /// entries that carry a certificate, which lets other code read Certificate without null
        /// checks.
        /// </summary>
        private void FillTokenCerts(List<TokenCertificate> found)
        {
            cbTokenCerts.Items.Clear();
            if (found != null)
                foreach (TokenCertificate tc in found.Where(x => x.Certificate != null))
                    cbTokenCerts.Items.Add(tc);
            if (cbTokenCerts.Items.Count > 0)
            {
                int pick = 0;
                // Preselects the saved thumbprint, choosing the last match if there are several,
                // and otherwise the first certificate.
                for (int i = 0; i < cbTokenCerts.Items.Count; i++)
                    if (string.Equals(((TokenCertificate)cbTokenCerts.Items[i]).Certificate.Thumbprint,
                        _settings.Thumbprint, StringComparison.OrdinalIgnoreCase)) pick = i;
                cbTokenCerts.SelectedIndex = pick;
                AutoWidth(cbTokenCerts);
            }
        }

        /// <summary>
        /// Scans the selected library in the background without a PIN and without writing to the
        /// report, then fills the token list and explains the result in the information label.
        /// Without force, it does nothing for the library scanned last time.
        /// </summary>
        private void AutoScan(bool force = false)
        {
            if (!rbPkcs11.Checked || _running) return;
            string library = cbDriver.Text.Trim();
            // Nothing happens for an empty path or a file that does not exist, so typing a path
            // character by character does not start scans.
            if (library.Length == 0 || !File.Exists(library) || (!force && library == _autoScanned)) return;
            // The path is recorded before the scan starts, so events raised during the scan do not
            // start it a second time.
            _autoScanned = library;
            lblInfo.Text = "Looking for the certificates installed on the token...";
            Task.Run(delegate
            {
                Report r = new Report();
                List<TokenCertificate> found = Pkcs11Inspector.Scan(library, r, null);
                // The first Error item's value, if any, becomes the message shown in the label.
                string error = r.Items.Where(i => i.Level == Level.Error).Select(i => i.Value).FirstOrDefault();
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // The result is dropped if the driver box has changed to another library
                        // in the meantime; the comparison ignores case.
                        if (!string.Equals(cbDriver.Text.Trim(), library, StringComparison.OrdinalIgnoreCase))
                            return;
                        FillTokenCerts(found);
                        lblInfo.Text = error != null ? "The token cannot be read: " + error
                            : found.Count > 0 ? found.Count + " certificate(s) found on the token: select one below "
                                + "(or select a .CER file instead)."
                            : "No certificate is visible on the token without a PIN. Type the PIN and click Scan "
                                + "(the token is then searched after the login), or select the .CER file.";
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Checks whether the typed account can read the file holding the private key. It collects
        /// the key details into a separate report and copies only the provider, key set and
        /// container items into the visible one. The job always runs as the current user, not
        /// through Execute.
        /// </summary>
        private void AnalyseAccess()
        {
            KeySourceSettings source;
            if (!Prepare(out source)) return;
            string account = cbAccount.Text.Trim();
            if (account.Length == 0)
            {
                MessageBox.Show(this, @"Enter the account to analyse, for example IIS AppPool\TSAPool.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RunJob("Analyse access", delegate(Report r, CancellationToken t)
            {
                string file;
                X509Certificate2 cert = CertificateLoader.Load(source, out file);
                Report what = new Report();
                KeyInspector.Inspect(cert, source, what);
                ReportItem keyFile = what.Items.FirstOrDefault(i => i.Name == "Key file");
                r.Add("Private key access", "Certificate", cert.Subject, Level.Info);
                r.AddRange(what.Items.Where(i => i.Name == "Provider" || i.Name == "Key set"
                    || i.Name == "Key container"));
                // Without an existing key file there is nothing to check, so the job ends with a
                // warning instead of calling KeyAcl.
                if (keyFile == null || !File.Exists(keyFile.Value))
                {
                    r.Add("Private key access", "Key file", @"The key has no file that can be checked (it is on a " +
                        @"smart card / HSM, in a PFX loaded in memory, or in another account's profile). For a " +
                        @"token the access is decided by the provider and the PIN, not by the file permissions: " +
                        @"run the test as that account instead.", Level.Warn);
                    return;
                }
                KeyAcl.CheckAccount(keyFile.Value, account, r);
            });
        }

        /// <summary>
        /// Called by Report on the job's worker thread; the item is passed to the UI thread, and
        /// items that arrive after the window is closed are dropped.
        /// </summary>
        private void OnItem(ReportItem item)
        {
            if (IsDisposed) return;
            try { BeginInvoke(new Action(delegate { AppendItem(item); })); }
            catch (InvalidOperationException) { /* the window is closing */ }
        }

        /// <summary>
        /// Ok is green, Warn is amber and Error is red; Info and any other level use the normal
        /// text colour.
        /// </summary>
        private static Color LevelColor(Level l)
        {
            switch (l)
            {
                case Level.Ok: return Color.FromArgb(0, 128, 0);
                case Level.Warn: return Color.FromArgb(176, 112, 0);
                case Level.Error: return Color.Firebrick;
                default: return SystemColors.ControlText;
            }
        }

        private void Append(string text, Color color, bool bold)
        {
            // An empty selection at the end makes the colour and font below apply to the appended
            // text only.
            report.SelectionStart = report.TextLength;
            report.SelectionLength = 0;
            report.SelectionColor = color;
            report.SelectionFont = new Font(report.Font, bold ? FontStyle.Bold : FontStyle.Regular);
            report.AppendText(text);
            // Resets the colour so that later text is not written in this item's level colour.
            report.SelectionColor = report.ForeColor;
        }

        /// <summary>
        /// Writes one item as "tag name: value", with a bold header line whenever the section
        /// changes. Every item text goes through Demo.Mask before it is shown.
        /// </summary>
        private void AppendItem(ReportItem i)
        {
            if (i.Section != _lastSection)
            {
                // A blank line separates sections, but none is written before the first section of
                // a job.
                if (_lastSection != null) report.AppendText(Environment.NewLine);
                Append(Demo.Mask(i.Section) + Environment.NewLine, SystemColors.ControlText, true);
                _lastSection = i.Section;
            }
            // Every tag is seven characters wide, and levels without a tag get seven spaces, so
            // the names line up.
            string tag = i.Level == Level.Ok ? "[ OK ] " : i.Level == Level.Warn ? "[WARN] "
                : i.Level == Level.Error ? "[FAIL] " : "       ";
            Append(tag, LevelColor(i.Level), true);
            Append(Demo.Mask(i.Name) + ": ", SystemColors.ControlText, true);
            Append(Demo.Mask(i.Value) + Environment.NewLine, LevelColor(i.Level), false);
            // Moves the caret to the end and scrolls to it, so the newest item stays in view.
            report.SelectionStart = report.TextLength;
            report.ScrollToCaret();
        }

        /// <summary>
        /// Saves the report's plain text; the colours are not saved.
        /// </summary>
        private void SaveReport()
        {
            if (report.TextLength == 0) return;
            using (SaveFileDialog d = new SaveFileDialog
            {
                Filter = "Text report (*.txt)|*.txt|All files|*.*",
                FileName = "certificate-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt",
                AddExtension = true
            })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllText(d.FileName, report.Text, new UTF8Encoding(false));
            }
        }
    }
}
