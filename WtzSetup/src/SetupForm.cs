/*
 * Shows a borderless setup window that collects the user's choices, records acceptance of the
 * terms, and runs Installer.Install on a background thread. Progress and status updates from that
 * thread are marshalled back to the UI thread. All controls and drawing are laid out in an 880 by
 * 540 design space, which OnLoad shrinks to fit the screen and OnPaint scales to the client size.
 * Installing is gated by the agree box and Installer.HasPayload. The busy flag blocks re-entry and
 * closing while work runs, and finished turns the button into a launcher for the installed
 * program. A 33 ms timer drives the button pulse, the bar shine and the mascot bob.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Theme = WhoTurnedZombie.BrandArt;

namespace WtzSetup
{
    public class SetupForm : Form
    {
        /// <summary>
        /// W and H are the design size of the client area, and every control position and paint
        /// coordinate is in these units. Art is the width of the poster strip on the left, so the
        /// text column starts at 330.
        /// </summary>
        private const int W = 880, H = 540, Art = 296;
        private const string TermsVersion = "2026-10-24";
        private const string TermsUrl = "https://play.game-site.example/terms";
        /// <summary>
        /// Any of these may be null, so OnPaint and the animation timer check each one before
        /// drawing it.
        /// </summary>
        private readonly Bitmap poster, logo, mascot;
        private readonly GlowButton install;
        private readonly ShineBar bar;
        private readonly Label status;
        private readonly CheckBox desktop, launch, agree;
        private readonly System.Windows.Forms.Timer anim;
        /// <summary>
        /// Set once from Installer.AlreadyInstalled and only used to pick the tagline and the
        /// button caption.
        /// </summary>
        private readonly bool update;
        /// <summary>
        /// Seconds of animation time, advanced 0.033 per tick and fed into the sine waves for the
        /// pulse and the bob.
        /// </summary>
        private float t;
        /// <summary>
        /// busy is true from the start of OnInstall until Done runs; finished stays true after a
        /// successful install.
        /// </summary>
        private bool busy, finished;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public SetupForm()
        {
            Text = "Who Turned Zombie? Setup";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = Theme.Night;
            ForeColor = Theme.Paper;
            Font = new Font("Segoe UI", 10);
            DoubleBuffered = true;
            ShowInTaskbar = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            poster = Theme.Embedded("WtzPoster.jpg");
            logo = Theme.Embedded("WtzLogo.png");
            mascot = Theme.Embedded("WtzMascot.png");
            update = Installer.AlreadyInstalled();

            // The text column is 516 units wide (880 - 330 - 34); OnPaint repeats these two
            // values, so change both together.
            int x = 330, cw = W - x - 34;

            // custom title bar corners
            AddCorner("—", W - 84, (s, a) => WindowState = FormWindowState.Minimized);
            // Clicks are ignored while an install runs; OnFormClosing also refuses to close then.
            AddCorner("×", W - 44, (s, a) => { if (!busy) Close(); });

            Controls.Add(TextLabel(update ? "Already installed - this updates it. Your account and gold stay."
                         : "Somebody in this house wants your brains.",
                  x, 196, cw, 11, FontStyle.Italic, Theme.Gold));

            string[] points = { "One click - no admin rights needed",
                                "Desktop and Start menu shortcuts",
                                "Remove anytime from Windows Settings > Apps" };
            // The rows land at y 236, 264 and 292, matching the bullets OnPaint draws at 236 + i *
            // 28, so keep the two in step.
            for (int i = 0; i < points.Length; i++) Controls.Add(TextLabel(points[i], x + 22, 236 + i * 28, cw - 22, 10.5f,
                  FontStyle.Regular, Theme.Paper));

            desktop = Check("Create a Desktop shortcut", x, 334);
            launch = Check("Open WTZ Launcher when done", x + 250, 334);

            agree = Check("I agree to the Terms and Privacy Policy", x, 360);
            // Check ticks every box by default, so the agree box has to be cleared explicitly
            // here.
            agree.Checked = false; // required before installing
            // The handler does nothing while busy, after finishing, or without a payload. This
            // keeps ticking from re-enabling the button mid-install or hiding the incomplete-file
            // message.
            agree.CheckedChanged += (s, a) => { if (!busy && !finished && Installer.HasPayload())
            { install.Enabled = agree.Checked; status.ForeColor = Theme.SlimeLite;
              status.Text = agree.Checked ? "" : "Tick \"I agree\" to install."; } };

            LinkLabel terms = new LinkLabel();
            terms.Text = "Read them";
            terms.AutoSize = true;
            terms.Location = new Point(x + 300, 362);
            terms.LinkColor = Theme.Gold;
            terms.ActiveLinkColor = Theme.Paper;
            terms.VisitedLinkColor = Theme.Gold;
            terms.BackColor = Color.Transparent;
            terms.LinkClicked += (s, a) => ShowTerms();
            Controls.Add(terms);

            Label where = TextLabel("Installs to:  " + Installer.InstallDir(),
                  x, 386, cw, 8.5f, FontStyle.Regular, Theme.Muted);
            where.AutoEllipsis = true;
            Controls.Add(where);

            // progress + status sit above the button (never overlapping it)
            bar = new ShineBar();
            bar.Location = new Point(x, 405);
            bar.Size = new Size(cw, 10);
            bar.Visible = false;
            Controls.Add(bar);

            status = TextLabel("Tick \"I agree\" to install.",
                  x, 415, cw, 9, FontStyle.Regular, Theme.SlimeLite);
            status.AutoEllipsis = true;
            Controls.Add(status);

            install = new GlowButton();
            install.Text = update ? "UPDATE" : "INSTALL";
            install.Location = new Point(x, 440);
            install.Size = new Size(cw, 60);
            install.Click += OnInstall;
            install.Enabled = false; // tick "I agree" first
            Controls.Add(install);

            // Enter is handled by the KeyPreview handler below, which checks install.Enabled
            // first.
            AcceptButton = null; // Enter triggers OnInstall via KeyDown guard

            Label ver = TextLabel("WTZ Launcher  ·  v1.0  ·  Ages 13+ (online play 18+)  ·  © 2026 Grimlight Games",
                              x, 512, cw, 8, FontStyle.Regular, Theme.Muted);
            ver.AutoEllipsis = true;
            Controls.Add(ver);
            // This runs after status exists and overrides its default prompt; the button then
            // stays disabled for good, because the agree handler rechecks HasPayload.
            if (!Installer.HasPayload())
            {
                install.Enabled = false;
                status.ForeColor = Theme.Red;
                status.Text = "This setup file is incomplete. Please download it again.";
            }

            MouseDown += Drag;

            anim = new System.Windows.Forms.Timer();
            anim.Interval = 33;
            anim.Tick += (s, a) =>
            {
                t += 0.033f;
                // Pulse swings between 0 and 1, with one full cycle about every 2.6 seconds (2π /
                // 2.4).
                install.Pulse = (float)(0.5 + 0.5 * Math.Sin(t * 2.4));
                install.Invalidate();
                // Shine climbs from 0 to 1.2 and wraps, taking 2 seconds per sweep (1.2 / 0.6).
                if (bar.Visible) { bar.Shine = ((t * 0.6f) % 1.2f); bar.Invalidate(); }
                if (mascot != null)
                {
                    float sx = ClientSize.Width / (float)W, sy = ClientSize.Height / (float)H;
                    // Only the mascot's area is repainted: 720 to 860 by 44 to 184 in design
                    // units. That area covers the image at x 734 to 846 and its bob from y 54 to
                    // 174.
                    Invalidate(new Rectangle((int)(720 * sx), (int)(44 * sy), (int)(140 * sx), (int)(140 * sy)));
                }
            };
            anim.Start();

            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                // Enter goes through the same enabled check as a click, so it respects both the
                // agree box and busy.
                if (e.KeyCode == Keys.Return && install.Enabled) OnInstall(install, EventArgs.Empty);
                if (e.KeyCode == Keys.Escape && !busy) Close();
            };
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; } // CS_DROPSHADOW
        }

        // Scale to the monitor's work area so we never overflow on small screens.
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                // f is the largest scale, capped at 1, that fits the form within 94% of the
                // work-area width and 92% of its height. For an 800 by 600 area, 752 / 880 = 0.855
                // and 552 / 540 = 1.02, so f = 0.855.
                float f = Math.Min(1.0f, Math.Min(wa.Width * 0.94f / Width, wa.Height * 0.92f / Height));
                // Factors this close to 1 are skipped, so the layout is not rescaled for a
                // rounding difference.
                if (f < 0.995f)
                {
                    Scale(new SizeF(f, f));
                    // Scale moves and resizes the controls but keeps their explicitly set fonts,
                    // so each top-level font is shrunk by f with a 6.5 pt floor.
                    foreach (Control c in Controls)
                        c.Font = new Font(c.Font.FontFamily, Math.Max(6.5f, c.Font.Size * f), c.Font.Style);
                    // Re-centres in the work area of the monitor under the cursor, the same one
                    // used to compute f.
                    StartPosition = FormStartPosition.Manual;
                    Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
                }
            }
            catch {}
            // Runs whether scaling succeeded or threw; on a failure the form stays at design size.
            base.OnLoad(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Refuses every close request while the worker runs, because its BeginInvoke callbacks
            // need the form alive.
            if (busy) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float sx = ClientSize.Width / (float)W, sy = ClientSize.Height / (float)H;
            // Drawing uses design coordinates and this transform, so after OnLoad's scaling the
            // painted art still lines up with the controls.
            g.ScaleTransform(sx, sy);

            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, W, H), Theme.Night, Theme.Panel, 35))
                g.FillRectangle(bg, 0, 0, W, H);
            // soft slime glow top-right
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse(W - 544, -120, 520, 360);
                using (PathGradientBrush pg = new PathGradientBrush(gp))
                {
                    pg.CenterColor = Color.FromArgb(60, Theme.Slime);
                    pg.SurroundColors = new[] { Color.FromArgb(0, Theme.Slime) };
                    g.FillPath(pg, gp);
                }
            }

            // artwork segment
            if (poster != null) g.DrawImage(poster, new Rectangle(0, 0, Art, H));
            else using (LinearGradientBrush pb = new LinearGradientBrush(new Rectangle(0, 0, Art, H), Theme.Slime, Theme.Night, 90))
                g.FillRectangle(pb, 0, 0, Art, H);
            // Fades the poster's right 90 units from transparent into the background colour,
            // softening the edge.
            using (LinearGradientBrush fb = new LinearGradientBrush(new Rectangle(Art - 90, 0, 91, H), Color.FromArgb(0, Theme.Night), Theme.Night, 0f))
                g.FillRectangle(fb, Art - 90, 0, 91, H);

            int x = 330, cw = W - x - 34;

            // logo
            if (logo != null)
            {
                // The logo is fitted to a width of 330 and capped at a height of 150. A 600 by 400
                // logo gives lh = 220, which is capped to 150 with lw = 225.
                float lw = 330, lh = lw * logo.Height / logo.Width;
                if (lh > 150) { lh = 150; lw = lh * logo.Width / logo.Height; }
                g.DrawImage(logo, x - 6, 30, lw, lh);
            }
            else
            {
                using (Font f = new Font("Segoe UI", 26, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Theme.Gold))
                    g.DrawString("WHO TURNED ZOMBIE?", f, b, x, 70);
            }

            // mascot bob
            if (mascot != null)
            {
                float dy = (float)Math.Sin(t * 1.8) * 4f;
                g.DrawImage(mascot, W - 146, 58 + dy, 112, 112);
            }

            // green lightning bullets
            using (Pen p = new Pen(Theme.SlimeLite, 2.4f))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                for (int i = 0; i < 3; i++)
                {
                    // Each check mark is centred 9 units below its label's top edge.
                    float cy = 236 + i * 28 + 9;
                    g.DrawLines(p, new[] { new PointF(x + 2, cy + 1), new PointF(x + 7, cy + 6), new PointF(x + 15, cy - 4) });
                }
            }
            // A faint divider at y 186, just above the tagline placed at 196.
            using (Pen line = new Pen(Color.FromArgb(60, Theme.Gold), 1)) g.DrawLine(line, x, 186, x + cw, 186);

            using (Pen edge = new Pen(Color.FromArgb(120, Theme.Gold), 1)) g.DrawRectangle(edge, 0, 0, W - 1, H - 1);
        }

        /// <summary>
        /// Overwrites a file holding the current terms version and appends a UTC-stamped line to a
        /// log, both under LocalApplicationData. Failures are swallowed so the install still
        /// proceeds.
        /// </summary>
        private static void RecordTerms()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "WhoTurnedZombie");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "terms-accepted.txt"), TermsVersion);
                File.AppendAllText(Path.Combine(dir, "terms-accepted-log.txt"),
                    DateTime.UtcNow.ToString("u") + "  accepted Terms and Privacy " + TermsVersion + " in Setup" + Environment.NewLine);
            }
            catch {}
        }

        /// <summary>
        /// Shows the embedded legal text in a modal dialog. If the resource is missing, unreadable
        /// or empty, it falls back to a one-line pointer to TermsUrl.
        /// </summary>
        private void ShowTerms()
        {
            string content = null;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("WtzLegal.txt"))
                {
                    if (s != null) using (StreamReader r = new StreamReader(s, Encoding.UTF8)) content = r.ReadToEnd();
                }
            }
            catch {}
            if (string.IsNullOrEmpty(content))
                content = "Read the Terms and Privacy Policy at " + TermsUrl;

            using (Form f = new Form())
            {
                f.Text = "Terms and Privacy - Who Turned Zombie?";
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(640, 520);
                f.MinimumSize = new Size(420, 360);
                f.BackColor = Theme.Night;
                f.ForeColor = Theme.Paper;
                f.Font = new Font("Segoe UI", 10);
                f.ShowInTaskbar = false;
                try { f.Icon = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

                TextBox box = new TextBox();
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical;
                box.WordWrap = true;
                box.BackColor = Theme.Panel;
                box.ForeColor = Theme.Paper;
                box.BorderStyle = BorderStyle.None;
                // CRLF is reduced to LF first so the second replace doesn't double it. Every break
                // then becomes Environment.NewLine, which a multiline TextBox renders as a line
                // break.
                box.Text = content.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                box.Location = new Point(16, 16);
                box.Size = new Size(608, 440);
                box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                f.Controls.Add(box);

                Button online = new Button();
                online.Text = "Open online";
                online.Size = new Size(130, 36);
                online.Location = new Point(16, 470);
                online.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                online.FlatStyle = FlatStyle.Flat;
                online.ForeColor = Theme.Gold;
                online.Click += (s, a) => { try { Process.Start(TermsUrl); } catch {} };
                f.Controls.Add(online);

                Button close = new Button();
                close.Text = "Close";
                close.Size = new Size(110, 36);
                close.Location = new Point(514, 470);
                close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                close.FlatStyle = FlatStyle.Flat;
                close.ForeColor = Theme.Paper;
                // The DialogResult ends ShowDialog on click, and AcceptButton and CancelButton map
                // Enter and Escape to the same button.
                close.DialogResult = DialogResult.OK;
                f.Controls.Add(close);
                f.AcceptButton = close;
                f.CancelButton = close;

                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Handles three cases: a click during work is ignored, a click after success launches and
        /// closes, and otherwise the form checks the agree box and starts the worker.
        /// </summary>
        private void OnInstall(object sender, EventArgs e)
        {
            if (busy) return;
            if (finished) { Launch(); Close(); return; }
            if (!agree.Checked)
            {
                status.ForeColor = Theme.Red;
                status.Text = "Tick \"I agree\" to the Terms and Privacy Policy first.";
                return;
            }
            // Terms are recorded before the install starts, so acceptance is logged even if the
            // install later fails, and logged again on each retry.
            RecordTerms();
            busy = true;
            install.Enabled = false; install.Text = "INSTALLING...";
            desktop.Enabled = launch.Enabled = agree.Enabled = false;
            bar.Visible = true; bar.Failed = false; bar.Value = 0;
            status.ForeColor = Theme.SlimeLite;
            // The checkbox is read on the UI thread before the worker starts, so the worker never
            // touches controls.
            bool wantDesktop = desktop.Checked;

            Thread th = new Thread(() =>
            {
                // Each progress report is posted to the UI thread. If the handle is gone,
                // BeginInvoke throws and the update is dropped; the same applies to the final Done
                // call.
                string err = Installer.Install(wantDesktop, (v, msg) =>
                {
                    try { BeginInvoke((MethodInvoker)(() => { bar.Value = v; status.Text = msg; })); }
                    catch {}
                });
                try { BeginInvoke((MethodInvoker)(() => Done(err))); } catch {}
            });
            th.IsBackground = true;
            // The worker runs Installer.Install in a single-threaded apartment, and as a
            // background thread it won't keep the process alive.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Runs on the UI thread; a null err means success, otherwise err is the message shown to
        /// the user.
        /// </summary>
        private void Done(string err)
        {
            busy = false;
            if (err != null)
            {
                bar.Failed = true; bar.Invalidate();
                status.ForeColor = Theme.Red; status.Text = err;
                install.Text = "TRY AGAIN"; install.Enabled = true;
                // Unlocks the options so the user can change them. The TRY AGAIN click runs the
                // full OnInstall path again.
                desktop.Enabled = launch.Enabled = agree.Enabled = true;
                return;
            }
            finished = true;
            bar.Value = 1000;
            // desktop.Checked was locked during the install, so it still matches the value the
            // worker used.
            status.Text = "Installed! Find WTZ Launcher on your " + (desktop.Checked ? "Desktop and " : "") + "Start menu.";
            if (launch.Checked)
            {
                install.Text = "STARTING...";
                // The 900 ms delay lets the success message show. busy is already false, so Close
                // is allowed, and the button stays disabled so Enter can't fire twice.
                System.Windows.Forms.Timer close = new System.Windows.Forms.Timer();
                close.Interval = 900;
                close.Tick += (s, a) => { close.Stop(); Launch(); Close(); };
                close.Start();
            }
            else
            {
                // With finished set, the next click or Enter goes to Launch and Close instead of
                // reinstalling.
                install.Text = "PLAY NOW";
                install.Enabled = true;
            }
        }

        private void Launch()
        {
            try
            {
                string exe = Path.Combine(Installer.InstallDir(), "WTZ Launcher.exe");
                // The launcher is started only if its file exists; otherwise, or on any error, the
                // call does nothing and callers still close the form.
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Installer.InstallDir(), UseShellExecute = true });
            }
            catch {}
        }

        private void Drag(object sender, MouseEventArgs e)
        {
            // Only the left button drags; the form and every TextLabel hook this, because the
            // borderless window has no title bar.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(Handle, 0xA1, 0x2, 0);
        }

        private Label TextLabel(string text, int x, int y, int w, float size, FontStyle style, Color color)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y);
            // Height is derived from point size: 10 pt gives 26 px (22 + 4) and 8.5 pt gives 22 px
            // (18 + 4).
            l.Size = new Size(w, (int)(size * 2.2f) + 4);
            l.Font = new Font("Segoe UI", size, style);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.MouseDown += Drag;
            return l;
        }

        private CheckBox Check(string text, int x, int y)
        {
            CheckBox cb = new CheckBox();
            cb.Text = text;
            // Boxes start ticked; the constructor unticks the agree box afterwards.
            cb.Checked = true;
            cb.AutoSize = true;
            cb.Location = new Point(x, y);
            cb.ForeColor = Theme.Paper;
            cb.BackColor = Color.Transparent;
            cb.Cursor = Cursors.Hand;
            // Unlike TextLabel, this helper adds the control itself, so callers must not add it
            // again.
            Controls.Add(cb);
            return cb;
        }

        /// <summary>
        /// Builds a label that acts as a title-bar button, turning gold on hover and running click
        /// when pressed.
        /// </summary>
        private void AddCorner(string glyph, int x, EventHandler click)
        {
            Label l = new Label();
            l.Text = glyph;
            l.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            l.ForeColor = Theme.Muted;
            l.BackColor = Color.Transparent;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Location = new Point(x, 6);
            l.Size = new Size(36, 30);
            l.Cursor = Cursors.Hand;
            l.MouseEnter += (s, e) => l.ForeColor = Theme.Gold;
            l.MouseLeave += (s, e) => l.ForeColor = Theme.Muted;
            l.Click += click;
            Controls.Add(l);
        }
    }
}
