/*
 * Two modal launcher dialogs are defined here: a read-only Terms and Privacy page filled from an
 * embedded text resource, and a settings window. The settings window copies its starting values
 * into public fields, updates those fields as the user changes controls, and leaves them for the
 * caller to read after ShowDialog returns. Shortcut toggles, log and Discord buttons and the
 * update check act at once. Repair and uninstall only set a flag and close with OK, and the caller
 * decides what happens next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    // The Terms and Privacy page, and the settings window with a selectable launcher size
    // and the repair / uninstall entries.

    public class TermsForm : Form
    {
        public TermsForm()
        {
            // The icon is taken from the running executable, with a generated mark as fallback;
            // any exception is swallowed so the page still opens with the default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? BrandArt.ToIcon(BrandArt.MakeMark(64)); } catch { }
            this.Text = "Terms and Privacy - Who Turned Zombie?";
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(700, 600); this.MinimumSize = new Size(520, 420);
            this.BackColor = BrandArt.Night; this.ForeColor = BrandArt.Paper;
            this.Font = new Font("Segoe UI", 10f);

            Label h = new Label();
            h.Text = "Terms and Privacy Policy (accepted in Setup)";
            h.Font = new Font("Segoe UI", 13f, FontStyle.Bold); h.ForeColor = BrandArt.Gold;
            h.AutoSize = true; h.Location = new Point(16, 12); this.Controls.Add(h);

            TextBox box = new TextBox();
            box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Color.FromArgb(28, 22, 18); box.ForeColor = BrandArt.Paper;
            box.Location = new Point(16, 48); box.Size = new Size(668, 486);
            // Anchoring to all four sides makes the text box grow and shrink with the sizable
            // window, while the buttons below stay pinned to the bottom-right corner.
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Line endings are normalized in two steps, CRLF to LF and then LF to
            // Environment.NewLine, so that files with either ending show breaks in the TextBox;
            // for example "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc" on Windows.
            box.Text = LauncherInfo.Embedded("WtzLegal.txt", "Terms and Privacy: see the Terms and Privacy pages in the game menu.")
                .Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            this.Controls.Add(box);

            Button decline = new Button();
            decline.Text = "Decline"; decline.Location = new Point(392, 546); decline.Size = new Size(140, 40);
            decline.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            BrandArt.StyleButton(decline, BrandArt.Ghost, BrandArt.Paper);
            // The button is hidden, and a hidden button cannot be clicked, so ProcessDialogKey closes
            // the page on Esc with the CancelButton's DialogResult.No while Close returns Yes.
            decline.DialogResult = DialogResult.No; decline.Visible = false;
            this.Controls.Add(decline);

            Button ok = new Button();
            ok.Text = "Close"; ok.Location = new Point(544, 546); ok.Size = new Size(140, 40);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            BrandArt.StyleButton(ok, BrandArt.SlimeDark, BrandArt.Ink);
            ok.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            // Because the button has a DialogResult, clicking it closes the modal form with Yes
            // without needing a Click handler.
            ok.DialogResult = DialogResult.Yes;
            this.Controls.Add(ok);
            this.AcceptButton = ok;
            this.CancelButton = decline;
        }
        /// <summary>
        /// FitToScreen runs before base.OnLoad, so the size is adjusted before any Load event
        /// handlers see the form.
        /// </summary>
        protected override void OnLoad(EventArgs e) { GamePaths.FitToScreen(this); base.OnLoad(e); }
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Every other key gets normal dialog handling, so Enter still triggers the Close
            // button through AcceptButton.
            if (keyData != Keys.Escape) return base.ProcessDialogKey(keyData);
            // Setting DialogResult on a modal form closes it, and returning true marks Esc as
            // handled.
            this.DialogResult = this.CancelButton.DialogResult;
            return true;
        }
    }

    // The settings window carries repair / bug report / check / uninstall, and the launcher size.
    public class SettingsForm : Form
    {
        /// <summary>
        /// These public fields are the dialog's result. MusicOn and CloseOnPlay start from the
        /// constructor arguments, StartFullscreen from the stored option, and RepairRequested and
        /// Uninstalled from the buttons below.
        /// </summary>
        public bool MusicOn, CloseOnPlay, StartFullscreen, ResetWindow, RepairRequested, Uninstalled;
        public string SizeChoice;        // "compact" | "normal" | "large" | "max"
        /// <summary>
        /// This is set only when the user picks a key different from SizeChoice. It stays true even
        /// if the user later picks the original size again.
        /// </summary>
        public bool SizeChanged;

        public SettingsForm(bool musicOn, bool closeOnPlay)
        {
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? BrandArt.ToIcon(BrandArt.MakeMark(64)); } catch { }
            // The stored text is kept as read. If it is not one of the four keys, the combo shows
            // Normal, but SizeChoice keeps the stored value until the user makes a pick.
            SizeChoice = LauncherInfo.GetText("size", "normal");
            MusicOn = musicOn; CloseOnPlay = closeOnPlay;
            StartFullscreen = LauncherInfo.GetOption("start-fullscreen", true);
            this.Text = "Settings - WTZ Launcher";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(560, 642);
            this.BackColor = BrandArt.Night; this.ForeColor = BrandArt.Paper;
            this.Font = new Font("Segoe UI", 10f);

            Label h = new Label();
            h.Text = "Settings";
            h.Font = new Font("Segoe UI", 15f, FontStyle.Bold); h.ForeColor = BrandArt.Gold;
            h.AutoSize = true; h.Location = new Point(18, 12); this.Controls.Add(h);

            // Check boxes are placed 32 pixels apart, starting at y 58.
            CheckBox music = Check("Play the launcher theme music", 58, musicOn);
            music.CheckedChanged += delegate { this.MusicOn = music.Checked; };
            CheckBox close = Check("Close the launcher when the game starts", 90, closeOnPlay);
            close.CheckedChanged += delegate { this.CloseOnPlay = close.Checked; };
            string root = GamePaths.Root();
            // Shortcut boxes change the system the moment they are toggled, not when Done is
            // pressed. Their starting state reflects whether the shortcut currently exists.
            CheckBox desk = Check("Desktop shortcut", 122, LauncherInfo.DesktopShortcutExists());
            desk.CheckedChanged += delegate { if (!LauncherInfo.SetDesktopShortcut(desk.Checked, root)) MessageBox.Show(this, "Windows did not allow a Desktop shortcut here.", "WTZ Launcher"); };
            CheckBox menu = Check("Start menu shortcut", 154, LauncherInfo.StartMenuShortcutExists());
            menu.CheckedChanged += delegate { LauncherInfo.SetStartMenuShortcut(menu.Checked, root); };
            CheckBox full = Check("Start the game in fullscreen", 186, StartFullscreen);
            full.CheckedChanged += delegate { StartFullscreen = full.Checked; };

            Label sizeLabel = new Label();
            sizeLabel.Text = "Launcher size"; sizeLabel.AutoSize = true;
            sizeLabel.ForeColor = BrandArt.Paper; sizeLabel.Location = new Point(22, 226);
            this.Controls.Add(sizeLabel);
            ComboBox size = new ComboBox();
            size.DropDownStyle = ComboBoxStyle.DropDownList;
            size.Items.AddRange(new object[] { "Compact", "Normal", "Large", "Maximized" });
            string[] keys = new string[] { "compact", "normal", "large", "max" };
            // Array.IndexOf returns -1 for an unknown key, which falls back to index 1, Normal.
            // The index is set before the handler is attached, so this first selection never marks
            // SizeChanged.
            int sel = Array.IndexOf(keys, SizeChoice); size.SelectedIndex = sel < 0 ? 1 : sel;
            size.Location = new Point(170, 222); size.Size = new Size(152, 28);
            size.SelectedIndexChanged += delegate {
                // Combo items and keys are parallel by index, so picking "Large" at index 2 maps
                // to "large".
                string k = keys[size.SelectedIndex];
                if (k != SizeChoice) { SizeChoice = k; SizeChanged = true; }
            };
            this.Controls.Add(size);

            // Each button is 40 pixels tall, so the 48-pixel step leaves an 8-pixel gap between
            // buttons.
            int y = 268;
            Btn("Open logs folder", y, delegate { LauncherInfo.OpenLogs(); }); y += 48;
            Btn("Read Terms and Privacy", y, delegate {
                using (TermsForm f = new TermsForm()) f.ShowDialog(this);
            }); y += 48;
            Btn("Report a bug (Discord)", y, delegate { GamePaths.OpenDiscord(GamePaths.Root()); }); y += 48;
            Btn("Check for updates", y, delegate { CheckUpdates(); }); y += 48;
            // Repair and uninstall are offered only when CanHost is false for the game root. The
            // same test in CheckUpdates identifies the owner's copy.
            if (!GamePaths.CanHost(GamePaths.Root()))
            {
                // No repair happens here. The flag is set and the form closes with OK so the
                // caller can carry out the repair.
                Btn("Repair installation", y, delegate { RepairRequested = true; this.DialogResult = DialogResult.OK; this.Close(); }); y += 48;
                if (LauncherInfo.CanUninstall())
                    Btn("Uninstall Who Turned Zombie?", y, delegate { AskUninstall(); }); y += 48;
            }

            Label ver = new Label();
            ver.Text = "WTZ Launcher v1.0  -  (c) 2026 Galtavo Labs"; ver.ForeColor = BrandArt.Muted;
            ver.AutoSize = true; ver.Location = new Point(18, 608); this.Controls.Add(ver);

            Button ok = new Button();
            ok.Text = "Done"; ok.Location = new Point(428, 596); ok.Size = new Size(116, 36);
            BrandArt.StyleButton(ok, BrandArt.SlimeDark, BrandArt.Ink);
            ok.DialogResult = DialogResult.OK;
            // Done returns OK, and the fields keep whatever values the controls last wrote.
            this.Controls.Add(ok); this.AcceptButton = ok;
        }

        private CheckBox Check(string text, int y, bool on)
        {
            CheckBox c = new CheckBox(); c.Text = text; c.Checked = on; c.AutoSize = true;
            c.ForeColor = BrandArt.Paper; c.Location = new Point(22, y);
            this.Controls.Add(c); return c;
        }
        private void Btn(string text, int y, EventHandler click)
        {
            Button b = new Button(); b.Text = text; b.Location = new Point(22, y); b.Size = new Size(300, 40);
            BrandArt.StyleButton(b, BrandArt.Ghost, BrandArt.Paper);
            b.Click += click;
            this.Controls.Add(b);
        }

        private void CheckUpdates()
        {
            if (GamePaths.CanHost(GamePaths.Root())) { MessageBox.Show(this, "This is the owner's copy (it is built from the game files, not patched).", "Updates"); return; }
            // The check runs synchronously on the UI thread, so the wait cursor is the only sign
            // of progress until it returns.
            this.Cursor = Cursors.WaitCursor; bool changed = false; string reason = null;
            // Any exception counts as "nothing changed", and the user is told the check failed.
            try { reason = Patcher.CheckAndApply(out changed); } catch (Exception ex) { reason = "The update check failed: " + ex.Message; changed = false; }
            this.Cursor = Cursors.Default;
            // A null reason with nothing changed is shown as "You have the latest version."
            if (changed) { MessageBox.Show(this, "Update downloaded and checked. WTZ Launcher will restart now.", "Updates"); Application.Restart(); }
            else MessageBox.Show(this, reason ?? "You have the latest version.", "Updates");
        }

        private void AskUninstall()
        {
            // Any answer other than Yes returns before anything is removed.
            if (MessageBox.Show(this, "Remove Who Turned Zombie? from this PC?" + Environment.NewLine + Environment.NewLine +
                "Shortcuts, the launcher and the game window are removed.", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Button2, No, is the default, so pressing Enter keeps the player ID.
            DialogResult removeAccount = MessageBox.Show(this, "Also delete your player ID from this PC?" + Environment.NewLine + Environment.NewLine +
                "Choose No to keep it, so your gold and progress come back if you install again. " +
                "Choose Yes only if you never want this account again.", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            // Uninstall runs whatever the second answer was; that answer only decides whether the
            // account is removed too.
            LauncherInfo.Uninstall(removeAccount == DialogResult.Yes);
            Uninstalled = true;
            MessageBox.Show(this, "Who Turned Zombie? was removed. Thanks for playing!", "Uninstall");
            // The form closes with OK, so the caller must check Uninstalled to tell this apart
            // from Done.
            this.DialogResult = DialogResult.OK; this.Close();
        }

        /// <summary>
        /// As with the Terms page, the form is fitted to the screen before the Load handlers run.
        /// </summary>
        protected override void OnLoad(EventArgs e) { GamePaths.FitToScreen(this); base.OnLoad(e); }
    }
}
