/*
 * Runs first-time setup on a timer: each 280 ms tick performs one install step (copying the
 * program and icon, adding shortcuts, loading the server list), marks that step's label and
 * advances the progress bar, and the tick after the last step enables PLAY. While the steps run,
 * the player can type a server name and address and save it as the active server. PLAY either
 * starts an installed game executable or opens LauncherForm, and the wizard closes when that form
 * closes. The step counter is the only state the timer changes; stepTexts fixes both the number of
 * step labels and the bar's maximum.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    public class SetupWizard : Form
    {
        private readonly string root;
        private readonly Label[] steps;
        private readonly Label status;
        private readonly TextBox nameBox;
        private readonly TextBox urlBox;
        private readonly Button play;
        private readonly ProgressBar bar;
        /// <summary>
        /// Index of the next install step, from 0 up to stepTexts.Length; Advance raises it by one
        /// per tick, and reaching the end tells Advance to finish.
        /// </summary>
        private int step;

        protected override void OnLoad(EventArgs e)
        {
            // Called before base.OnLoad so the size is adjusted before any Load handlers run.
            GamePaths.FitToScreen(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// This field initializer runs before the constructor body, so its length can size steps
        /// and bar.Maximum. A new entry also needs its own branch in Advance, or that step is
        /// marked done without doing anything.
        /// </summary>
        private readonly string[] stepTexts = new string[] {
            "Installing Who Turned Zombie…",
            "Adding desktop and Start-menu shortcuts…",
            "Saving your server list…"
        };

        public SetupWizard()
        {
            root = GamePaths.Root();
            Text = "Who Turned Zombie? Setup";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 620);
            BackColor = BrandArt.Night;
            ForeColor = BrandArt.Paper;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 10f);
            // Falls back to a generated mark if the executable has no icon; any failure keeps the
            // default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? BrandArt.ToIcon(BrandArt.MakeMark(64)); }
            catch { }

            PictureBox banner = new PictureBox();
            banner.Location = new Point(0, 0);
            banner.Size = new Size(340, 620);
            banner.SizeMode = PictureBoxSizeMode.StretchImage;
            banner.Image = BrandArt.MakeBanner(340, 620);
            Controls.Add(banner);

            Controls.Add(GoldLabel("WHO TURNED ZOMBIE?  ·  SETUP", 368, 22, 18f));
            Controls.Add(MuteLabel("Somebody in this house wants your brains.", 370, 56));

            steps = new Label[stepTexts.Length];
            for (int i = 0; i < stepTexts.Length; i++)
            {
                // Each step row sits 32 pixels below the previous one, giving rows at y = 100, 132
                // and 164.
                steps[i] = MuteLabel("○  " + stepTexts[i], 370, 100 + i * 32);
                Controls.Add(steps[i]);
            }

            bar = new ProgressBar();
            bar.Location = new Point(370, 270);
            bar.Size = new Size(570, 16);
            // The maximum equals the step count, so bar.Value = step + 1 fills the bar on the last
            // step, for example 3 of 3.
            bar.Maximum = stepTexts.Length;
            Controls.Add(bar);

            Controls.Add(GoldLabel("ADD YOUR OWN SERVER", 368, 310, 12f));
            Controls.Add(MuteLabel("Name", 370, 342));
            nameBox = Field(370, 364, 220);
            nameBox.Text = "Friend's house";
            Controls.Add(nameBox);
            Controls.Add(MuteLabel("Address (e.g. 203.0.113.10:3780)", 610, 342));
            urlBox = Field(610, 364, 330);
            urlBox.Text = "";
            Controls.Add(urlBox);

            AddGhost("SAVE SERVER", 370, 410, 180, SaveServer);
            play = AddPlay("PLAY", 370, 470, 380, PlayNow);
            // PLAY stays disabled until Advance has gone past every step.
            play.Enabled = false;
            AddGhost("CLOSE", 760, 470, 180, delegate { Close(); });

            status = MuteLabel("Installing…", 370, 530);
            status.Size = new Size(570, 56);
            status.ForeColor = BrandArt.Slime;
            Controls.Add(status);

            // This Windows Forms timer ticks on the UI thread, so each step runs there, and the
            // gap between ticks lets labels repaint between steps.
            Timer t = new Timer();
            t.Interval = 280;
            t.Tick += Advance;
            t.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, BrandArt.Night, BrandArt.Panel, 40f))
            {
                // The gradient is painted only to the right of the 340-pixel banner.
                e.Graphics.FillRectangle(b, 340, 0, Width - 340, Height);
            }
        }

        private void Advance(object sender, EventArgs e)
        {
            Timer t = (Timer)sender;
            // With three steps, the fourth tick arrives with step == 3 and lands here, stopping
            // the timer for good.
            if (step >= stepTexts.Length)
            {
                t.Stop();
                play.Enabled = true;
                status.Text = GamePaths.CanHost(root)
                    ? "Setup finished. This PC is ready to play or host."
                    : "Setup finished. Add your friend's server and press PLAY.";
                return;
            }
            // A failing step gets a cross and its message on the status line, but step still
            // advances, so later steps run and PLAY is enabled anyway.
            try
            {
                if (step == 0) { GamePaths.InstallSelf(); GamePaths.EnsureIcon(); }
                if (step == 1) GamePaths.InstallShortcuts(root);
                if (step == 2)
                {
                    GamePaths.LoadServers();
                    // Only a PC that can host writes the "local" server entry.
                    if (GamePaths.CanHost(root)) GamePaths.WriteServer(root, "local");
                }
                steps[step].Text = "●  " + stepTexts[step];
                steps[step].ForeColor = BrandArt.Slime;
                bar.Value = step + 1;
            }
            catch (Exception ex)
            {
                steps[step].Text = "×  " + stepTexts[step];
                steps[step].ForeColor = BrandArt.Red;
                status.Text = ex.Message;
            }
            step++;
        }

        private void SaveServer(object sender, EventArgs e)
        {
            try
            {
                // Any exception from adding or activating the server is shown in a message box,
                // and the status line is left as it was.
                GameServer s = GamePaths.AddServer(nameBox.Text, urlBox.Text);
                GamePaths.SetActive(root, s);
                status.Text = "Saved " + s.Name + " → " + s.DisplayUrl() + ". PLAY uses this server.";
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Who Turned Zombie?"); }
        }

        private void PlayNow(object sender, EventArgs e)
        {
            // A friend's host address is remembered and made active - they do not have to press SAVE first.
            if (urlBox.Text != null && GamePaths.LooksLikeAddress(urlBox.Text))
            {
                try { GamePaths.SetActive(root, GamePaths.AddServer(nameBox.Text, urlBox.Text)); } catch { }
            }
            string game = GamePaths.GameExe(root);
            // Comparing with the running executable stops the wizard from starting itself again;
            // in that case it opens LauncherForm instead.
            if (File.Exists(game) && !string.Equals(game, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                GamePaths.LaunchGame(root);
                Close();
                return;
            }
            // The wizard is hidden rather than closed and closes only once the launcher window has
            // closed.
            Hide();
            LauncherForm l = new LauncherForm();
            l.FormClosed += delegate { Close(); };
            l.Show();
        }

        private Label GoldLabel(string text, int x, int y, float size)
        {
            return new Label {
                Text = text, Location = new Point(x, y), AutoSize = true,
                ForeColor = BrandArt.Gold, Font = new Font("Segoe UI", size, FontStyle.Bold), BackColor = Color.Transparent
            };
        }

        private Label MuteLabel(string text, int x, int y)
        {
            return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = BrandArt.Muted, BackColor = Color.Transparent };
        }

        private TextBox Field(int x, int y, int w)
        {
            return new TextBox {
                Location = new Point(x, y), Size = new Size(w, 28),
                BackColor = BrandArt.Panel, ForeColor = BrandArt.Paper, BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Returns nothing, unlike AddPlay, because only the PLAY button has to be reached later to
        /// enable it.
        /// </summary>
        private void AddGhost(string text, int x, int y, int w, EventHandler click)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, 44);
            BrandArt.StyleButton(b, BrandArt.Ghost, BrandArt.Paper);
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Click += click;
            Controls.Add(b);
        }

        private Button AddPlay(string text, int x, int y, int w, EventHandler click)
        {
            Button b = new Button();
            b.Text = text; b.Location = new Point(x, y); b.Size = new Size(w, 52);
            BrandArt.StyleButton(b, BrandArt.SlimeDark, BrandArt.Ink);
            b.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            b.Click += click;
            Controls.Add(b);
            return b;
        }
    }
}
