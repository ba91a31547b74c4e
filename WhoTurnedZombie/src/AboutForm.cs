using System;
using System.Drawing;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    // The About box: name, version and the build the launcher carries.
    public class AboutForm : Form
    {
        public AboutForm()
        {
            // Falls back to the drawn mark when the exe has no associated icon. Any failure keeps
            // the default form icon rather than stopping the dialog.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? BrandArt.ToIcon(BrandArt.MakeMark(64)); } catch { }
            this.Text = "About - WTZ Launcher";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(440, 230);
            this.BackColor = BrandArt.Night; this.ForeColor = BrandArt.Paper;
            this.Font = new Font("Segoe UI", 10f);

            Label h = new Label();
            h.Text = "Who Turned Zombie?";
            h.Font = new Font("Segoe UI", 15f, FontStyle.Bold); h.ForeColor = BrandArt.Gold;
            h.AutoSize = true; h.Location = new Point(18, 14); this.Controls.Add(h);

            Label ver = new Label();
            ver.Text = "WTZ Launcher v1.0" + Environment.NewLine + "Build " + Patcher.MyBuild();
            ver.AutoSize = true; ver.Location = new Point(20, 62); this.Controls.Add(ver);

            Label copy = new Label();
            copy.Text = "© 2026 Brightfield Studio. All rights reserved."; copy.ForeColor = BrandArt.Muted;
            copy.AutoSize = true; copy.Location = new Point(20, 122); this.Controls.Add(copy);

            Button ok = new Button();
            ok.Text = "Close"; ok.Location = new Point(306, 176); ok.Size = new Size(116, 36);
            BrandArt.StyleButton(ok, BrandArt.SlimeDark, BrandArt.Ink);
            // With ShowDialog, a button carrying a DialogResult closes the form by itself. Being
            // both Accept and Cancel button, it also answers Enter and Esc.
            ok.DialogResult = DialogResult.OK;
            this.Controls.Add(ok); this.AcceptButton = ok; this.CancelButton = ok;
        }

        /// <summary>
        /// Runs before base.OnLoad so any shrink and manual position apply before the form first
        /// shows.
        /// </summary>
        protected override void OnLoad(EventArgs e) { GamePaths.FitToScreen(this); base.OnLoad(e); }
    }
}
