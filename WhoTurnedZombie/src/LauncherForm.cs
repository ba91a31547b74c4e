/*
 * Builds the launcher window: a saved server list, a news panel, looping music, remembered window
 * size, and buttons to join a remote server, host one locally, install, repair or update the
 * launcher. Play and Second window normalize the chosen address. A remote one opens a game window
 * at once, while a local one goes through StartServerThen, which starts the server on a pool
 * thread and hands the window-opening step back to the UI thread with BeginInvoke. Small text
 * files under GamePaths.AppData remember the window size, the music choice and whether the install
 * offer was shown. Once the form is shown, news loading and the update check also run in the
 * background and post their results back the same way.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
  /// <summary>
  /// Controls are placed at fixed pixel positions for a 980 by 720 client area, and the constructor
  /// must anchor, scale, fit and restore the size in that order so anchors are derived from the
  /// design positions.
  /// </summary>
  public class LauncherForm : Form
  {
    /// <summary>
    /// Game folder from GamePaths.Root; hosting checks, community labels, server start and
    /// shortcuts all take it.
    /// </summary>
    readonly string root;
    readonly ListBox list;
    readonly TextBox nameBox;
    readonly TextBox urlBox;
    readonly Label status;
    /// <summary>
    /// Created on the first successful StartMusic from the embedded wave resource and reused after
    /// that; stays null while the resource is absent.
    /// </summary>
    System.Media.SoundPlayer theme;
    /// <summary>
    /// True only after PlayLooping succeeded; it drives the button label and the value ToggleMusic
    /// saves.
    /// </summary>
    bool musicPlaying;
    Button musicBtn;
    Label newsHead;
    /// <summary>
    /// Set before a size-change restart so the closing handler does not write the old size back
    /// after the window file was deleted.
    /// </summary>
    bool skipSaveSize;
    TextBox newsBox;
    /// <summary>
    /// True from the moment StartServerThen queues its work until its callback reaches the UI
    /// thread; a second request in that time only gets a status message.
    /// </summary>
    bool starting;

    public LauncherForm()
    {
      root = GamePaths.Root();
      Text = "WTZ Launcher";
      FormBorderStyle = FormBorderStyle.Sizable;
      MaximizeBox = true;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(980, 720);
      BackColor = BrandArt.Night;
      ForeColor = BrandArt.Paper;
      DoubleBuffered = true;
      Font = new Font("Segoe UI", 10.5f);
      // If extraction returns null, a generated 64-pixel mark is used; if it throws, the empty
      // catch keeps the default form icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? BrandArt.ToIcon(BrandArt.MakeMark(64)); }
      catch { }

      Image backdrop = BrandArt.Embedded("WtzBackdrop.jpg");
      if (backdrop != null)
      {
        BackgroundImage = backdrop;
        BackgroundImageLayout = ImageLayout.Stretch;
      }
      Image art = BrandArt.Embedded("WtzLogo.png");
      Label kicker = new Label();
      kicker.Text = "BRIGHTFIELD STUDIO PRESENTS";
      kicker.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
      kicker.ForeColor = BrandArt.Gold;
      kicker.AutoSize = true;
      kicker.BackColor = Color.Transparent;
      kicker.Location = new Point(28, 18);
      Controls.Add(kicker);

      // With the logo image present, the logo, an optional mascot and a smaller brand title
      // replace the two-word text title, and the kicker moves down to line up with them.
      if (art != null)
      {
        PictureBox pb = new PictureBox();
        pb.Image = art;
        pb.SizeMode = PictureBoxSizeMode.Zoom;
        pb.BackColor = Color.Transparent;
        pb.Location = new Point(726, 6);
        pb.Size = new Size(230, 107);
        Controls.Add(pb);
        Image mascot = BrandArt.Embedded("WtzMascot.png");
        if (mascot != null)
        {
          PictureBox mp = new PictureBox();
          mp.Image = mascot;
          mp.SizeMode = PictureBoxSizeMode.Zoom;
          mp.BackColor = Color.Transparent;
          mp.Location = new Point(622, 4);
          mp.Size = new Size(108, 108);
          Controls.Add(mp);
        }
        kicker.Location = new Point(28, 30);
        Label brandTitle = new Label();
        brandTitle.Text = "WTZ Launcher";
        brandTitle.Font = new Font("Segoe UI Black", 20f, FontStyle.Bold);
        brandTitle.ForeColor = BrandArt.Paper;
        brandTitle.AutoSize = true;
        brandTitle.BackColor = Color.Transparent;
        brandTitle.Location = new Point(22, 50);
        Controls.Add(brandTitle);
      }

      Label title = new Label();
      title.Text = "Who Turned";
      title.Font = new Font("Segoe UI Black", 24f, FontStyle.Bold);
      title.ForeColor = BrandArt.Paper;
      title.AutoSize = true;
      title.BackColor = Color.Transparent;
      title.Location = new Point(22, 38);
      // title is still created when the logo exists, because title2's position is computed from
      // its PreferredWidth.
      if (art == null) Controls.Add(title);

      Label title2 = new Label();
      title2.Text = "Zombie?";
      title2.Font = new Font("Segoe UI Black", 24f, FontStyle.Bold);
      title2.ForeColor = BrandArt.Slime;
      title2.AutoSize = true;
      title2.BackColor = Color.Transparent;
      // Placing title2 right after title's measured width keeps both words on one line; a title
      // 180 pixels wide puts title2 at x 202.
      title2.Location = new Point(22 + title.PreferredWidth, 38);
      if (art == null) Controls.Add(title2);

      Label sub = new Label();
      sub.Text = "Your servers";
      sub.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
      sub.ForeColor = BrandArt.Gold;
      sub.AutoSize = true;
      sub.BackColor = Color.Transparent;
      sub.Location = new Point(24, 114);
      Controls.Add(sub);

      Label hint = new Label();
      hint.Text = GamePaths.CanHost(root)
        ? "Pick a server and press Play — or host a game on this PC for your friends."
        : "Ask your host for their address, paste it below (it stays hidden), save it, then press PLAY.";
      hint.ForeColor = BrandArt.Muted;
      hint.AutoSize = true;
      hint.BackColor = Color.Transparent;
      hint.Location = new Point(26, 146);
      Controls.Add(hint);

      list = new ListBox();
      list.Location = new Point(24, 178);
      list.Size = new Size(560, 210);
      // Owner drawing with 48-pixel rows lets DrawServer paint a name line and an address line in
      // each item.
      list.DrawMode = DrawMode.OwnerDrawFixed;
      list.ItemHeight = 48;
      list.BackColor = BrandArt.Panel;
      list.ForeColor = BrandArt.Paper;
      list.BorderStyle = BorderStyle.None;
      list.DrawItem += DrawServer;
      list.DoubleClick += delegate { PlaySelected(false); };
      Controls.Add(list);

      // News panel (right side)
      newsHead = new Label();
      newsHead.Text = "NEWS & PATCH NOTES";
      newsHead.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
      newsHead.ForeColor = BrandArt.Gold;
      newsHead.BackColor = Color.Transparent;
      newsHead.AutoSize = false;
      newsHead.Location = new Point(600, 178);
      newsHead.Size = new Size(356, 22);
      // The news Tag is what ApplyAnchors uses to pin these two controls to the right and stretch
      // only the text box downwards.
      newsHead.Tag = "news";
      Controls.Add(newsHead);
      newsBox = new TextBox();
      newsBox.Multiline = true;
      newsBox.ReadOnly = true;
      newsBox.ScrollBars = ScrollBars.Vertical;
      newsBox.BorderStyle = BorderStyle.None;
      newsBox.BackColor = BrandArt.Panel;
      newsBox.ForeColor = BrandArt.Paper;
      newsBox.Font = new Font("Segoe UI", 9.5f);
      newsBox.Location = new Point(600, 202);
      newsBox.Size = new Size(356, 186);
      newsBox.Tag = "news";
      // Endings are first reduced to bare newlines and then expanded to Environment.NewLine, so
      // text with either Windows or Unix endings breaks correctly in the multiline box;
      // LoadNewsAsync later replaces this text.
      newsBox.Text = LauncherInfo.Embedded("WtzNews.txt", "Loading news...").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
      Controls.Add(newsBox);

      Button settings = AddBtn("Settings", 836, 116, 120, BrandArt.Ghost, BrandArt.Paper, OpenSettings);
      settings.Tag = "topright";
      Controls.Add(Mini("Name", 24, 400));
      nameBox = Field(24, 422, 300);
      nameBox.Text = "Friend's house";
      Controls.Add(nameBox);
      Controls.Add(Mini("Address", 340, 400));
      urlBox = Field(340, 422, 616);
      urlBox.Text = "";
      // Masking keeps a pasted address off the screen, in line with the hint and status messages.
      urlBox.UseSystemPasswordChar = true;
      Controls.Add(urlBox);

      // AddBtn already adds each button to Controls, so its return value is kept only where the
      // button is changed later.
      AddBtn("Save server", 24, 468, 180, BrandArt.Ghost, BrandArt.Paper, AddClicked);
      AddBtn("Remove", 216, 468, 140, BrandArt.Ghost, BrandArt.Paper, RemoveClicked);
      musicBtn = AddBtn("Music: On", 816, 468, 140, BrandArt.Ghost, BrandArt.Paper, ToggleMusic);

      AddBtn("PLAY", 24, 526, 260, BrandArt.SlimeDark, BrandArt.Ink, delegate { PlaySelected(false); });
      // A copy that can host gets Host and Copy invite buttons in this slot; a player copy gets
      // Install, or Repair when it already runs from the installed location.
      if (GamePaths.CanHost(root))
      {
        AddBtn("Host on this PC", 296, 526, 180, BrandArt.Orange, BrandArt.Ink, delegate { PlaySelected(true); });
        AddBtn("Copy invite", 488, 526, 150, BrandArt.Ghost, BrandArt.Paper, CopyInvite);
      }
      else
        AddBtn(GamePaths.IsInstalledCopy() ? "Repair" : "Install", 296, 526, 180, BrandArt.Ghost, BrandArt.Paper, delegate { InstallNow(true); });
      AddBtn("Second window", 650, 526, 150, BrandArt.Ghost, BrandArt.Paper, SecondWindow);
      AddBtn("About", 812, 526, 144, BrandArt.Ghost, BrandArt.Paper, ShowAbout);

      string communityLabel = GamePaths.CommunityLabel(root, "label", "Join our Discord");
      string communityBadge = GamePaths.CommunityLabel(root, "badge", "Ideas & bug reports");
      AddBtn(communityLabel + "  ·  " + communityBadge,
        24, 582, 420, BrandArt.Discord, Color.White, OpenDiscord);
      Label bugNote = new Label();
      bugNote.Text = GamePaths.CommunityLabel(root, "blurb", "Join us on Discord - share ideas and report bugs.");
      bugNote.ForeColor = BrandArt.Muted;
      bugNote.BackColor = Color.Transparent;
      bugNote.AutoSize = false;
      bugNote.Location = new Point(456, 590);
      bugNote.Size = new Size(500, 36);
      Controls.Add(bugNote);

      status = new Label();
      status.Location = new Point(24, 638);
      status.Size = new Size(932, 48);
      status.ForeColor = BrandArt.Slime;
      status.BackColor = Color.Transparent;
      status.Text = "© 2026 Brightfield Studio. All rights reserved.  ·  WTZ Launcher v1.0";
      Controls.Add(status);

      // ReadServer supplies the saved active server's URL so the list opens with that entry
      // selected.
      ReloadList(GamePaths.ReadServer(root));
      ApplyAnchors();
      string size = LauncherInfo.GetText("size", "normal");
      // The size setting scales compact by 0.85 and large by 1.18; any other value, max included,
      // keeps 1, and max only maximizes the window below.
      GamePaths.ScaleBy(this, size == "compact" ? 0.85f : size == "large" ? 1.18f : 1f);
      GamePaths.FitToScreen(this);
      // Taken after scaling and fitting, so the window cannot shrink below its scaled layout and
      // RestoreWindowSize rejects smaller saved sizes.
      MinimumSize = Size;
      RestoreWindowSize();
      if (size == "max") WindowState = FormWindowState.Maximized;
      // Music stops on every close; the size is saved unless a size-change restart asked to skip
      // it.
      FormClosing += delegate { if (!skipSaveSize) SaveWindowSize(); StopMusic(); };
      // The form starts fully transparent and becomes visible only after Refresh in Shown, so it
      // never appears without its images.
      Opacity = 0;
      Shown += delegate
      {
        Refresh();          // paint the logo and mascot first...
        Opacity = 1;        // ...then appear
        // When music is not wanted, the button label still has to be set, because it was created
        // reading On.
        if (MusicWanted()) StartMusic(); else UpdateMusicButton();
        LoadNewsAsync();
        CheckForUpdateAsync();
        OfferFirstInstall();
      };
      // Keep shortcuts pointed at the current launcher path. Runs quietly.
      ThreadPool.QueueUserWorkItem(delegate { GamePaths.RefreshShortcutsIfOld(root); });
    }

    /// <summary>
    /// Selects the entry whose normalized URL matches selectUrl, ignoring case. With null or no
    /// match the first entry is selected, and an empty list leaves nothing selected. With several
    /// matches the last one wins, because pick is overwritten in the loop.
    /// </summary>
    void ReloadList(string selectUrl)
    {
      list.Items.Clear();
      var all = GamePaths.LoadServers();
      int pick = 0;
      for (int i = 0; i < all.Count; i++)
      {
        list.Items.Add(all[i]);
        if (selectUrl != null && string.Equals(GamePaths.Normalize(all[i].Url), GamePaths.Normalize(selectUrl), StringComparison.OrdinalIgnoreCase))
          pick = i;
      }
      if (list.Items.Count > 0) list.SelectedIndex = pick;
    }

    void DrawServer(object sender, DrawItemEventArgs e)
    {
      e.DrawBackground();
      // The background is drawn before this check, so a call with index -1 on an empty list still
      // clears the row.
      if (e.Index < 0 || e.Index >= list.Items.Count) return;
      GameServer s = list.Items[e.Index] as GameServer;
      if (s == null) return;
      bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
      using (SolidBrush bg = new SolidBrush(selected ? BrandArt.SlimeDark : BrandArt.Panel))
      using (SolidBrush fg = new SolidBrush(selected ? BrandArt.Ink : BrandArt.Paper))
      using (SolidBrush sub = new SolidBrush(selected ? Color.FromArgb(60, 40, 20) : BrandArt.Muted))
      using (Font nameFont = new Font("Segoe UI", 11f, FontStyle.Bold))
      using (Font urlFont = new Font("Segoe UI", 8.5f))
      {
        e.Graphics.FillRectangle(bg, e.Bounds);
        // In the 48-pixel row the name sits at offset 4 and the address at offset 24, both
        // indented 12 pixels.
        e.Graphics.DrawString(s.Name, nameFont, fg, e.Bounds.X + 12, e.Bounds.Y + 4);
        e.Graphics.DrawString(s.DisplayUrl(), urlFont, sub, e.Bounds.X + 12, e.Bounds.Y + 24);
      }
    }

    GameServer Selected()
    {
      // Null when nothing is selected.
      return list.SelectedItem as GameServer;
    }

    void AddClicked(object sender, EventArgs e)
    {
      try
      {
        // AddServer's exceptions are shown in a message box and leave the list and active server
        // unchanged.
        GameServer s = GamePaths.AddServer(nameBox.Text, urlBox.Text);
        GamePaths.SetActive(root, s);
        ReloadList(s.Url);
        status.Text = "Added " + s.Name + ". Double-click it or press PLAY.";
      }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "Who Turned Zombie?"); }
    }

    void RemoveClicked(object sender, EventArgs e)
    {
      GameServer s = Selected();
      if (s == null) return;
      // The local entry cannot be removed, so hosting stays one click away.
      if (GamePaths.IsLocal(s.Url))
      {
        MessageBox.Show(this, "This PC stays in the list so you can always host here.", "Who Turned Zombie?");
        return;
      }
      GamePaths.RemoveServer(s);
      // Reselects the entry whose normalized URL equals the normalized form of local; without one,
      // the first entry is selected.
      ReloadList("local");
      status.Text = "Removed " + s.Name + ".";
    }

    /// <summary>
    /// Runs GamePaths.EnsureServer off the UI thread, then calls onReady on the UI thread only if
    /// the server reported ready. On failure it shows LastServerError instead.
    /// </summary>
    void StartServerThen(string what, Action onReady)
    {
      if (starting) { status.Text = "Still starting the game… one moment."; return; }
      starting = true;
      UseWaitCursor = true;
      status.Text = what;
      ThreadPool.QueueUserWorkItem(delegate
      {
        bool ok = false;
        // An exception from EnsureServer is stored in LastServerError and treated the same as a
        // false result.
        try { ok = GamePaths.EnsureServer(root); }
        catch (Exception ex) { GamePaths.LastServerError = ex.Message; }
        try
        {
          // If BeginInvoke throws, for example after the form's handle is gone, the outer catch
          // only clears starting so later attempts are not blocked.
          BeginInvoke((MethodInvoker)delegate
          {
            starting = false;
            UseWaitCursor = false;
            if (!ok)
            {
              status.Text = "Could not start the game on this PC.";
              MessageBox.Show(this, "Could not start the game on this PC." + Environment.NewLine + Environment.NewLine + GamePaths.LastServerError, "Who Turned Zombie?", MessageBoxButtons.OK, MessageBoxIcon.Warning);
              return;
            }
            // Errors from opening the game window are reported separately from server start
            // failures.
            try { onReady(); }
            catch (Exception ex) { MessageBox.Show(this, "Could not open the game window: " + ex.Message, "Who Turned Zombie?"); }
          });
        }
        catch { starting = false; }
      });
    }

    void PlaySelected(bool forceHost)
    {
      GameServer s = Selected();
      // Host ignores the selection and builds a throwaway local entry, which SetActive then saves
      // as active.
      if (forceHost)
      {
        s = new GameServer();
        s.Name = "This PC";
        s.Url = "local";
      }
      if (s == null) { MessageBox.Show(this, "Add a server first, or pick This PC.", "Who Turned Zombie?"); return; }
      GamePaths.SetActive(root, s);
      // Remote addresses open directly with /?app=1 appended in the client profile, and no server
      // start or hosting check is needed.
      string url = GamePaths.Normalize(s.Url);
      if (!GamePaths.IsLocal(url))
      {
        status.Text = "Joining " + s.Name + "…";
        StopMusic();
        GamePaths.OpenWindow(url + "/?app=1", "client-profile");
        status.Text = "Playing on " + s.Name + ".";
        CloseIfWanted();
        return;
      }
      // Only local play reaches this point, so a player copy is stopped here before any start
      // attempt.
      if (!GamePaths.CanHost(root))
      {
        MessageBox.Show(this,
          "This is the player version, so it can't host games." + Environment.NewLine + Environment.NewLine +
          "Paste your friend's server address, save it, pick it and press Play.",
          "WTZ Launcher");
        return;
      }
      StartServerThen("Waking the house… (first start can take a few seconds)", delegate
      {
        StopMusic();
        // The local server is always reached at loopback port 3780; the host profile keeps the
        // host's window apart from client and second-window profiles.
        GamePaths.OpenWindow("http://127.0.0.1:3780/?app=1", "host-profile");
        status.Text = "Hosting on this PC. Your address stays hidden — press Copy invite to share it privately with friends.";
        CloseIfWanted();
      });
    }

    void SecondWindow(object sender, EventArgs e)
    {
      GameServer s = Selected();
      // With nothing selected, this falls back to the local server, like a host.
      string url = s == null ? "local" : GamePaths.Normalize(s.Url);
      if (!GamePaths.IsLocal(url))
      {
        // The player2 profile lets a second player join from the same PC alongside the first
        // window.
        GamePaths.OpenWindow(url + "/?app=1", "player2-profile");
        status.Text = "Second window opened. Use a different investigator name.";
        return;
      }
      if (!GamePaths.CanHost(root))
      {
        MessageBox.Show(this, "Pick a friend's server first — this version can't host.", "Who Turned Zombie?");
        return;
      }
      StartServerThen("Opening a second window…", delegate
      {
        GamePaths.OpenWindow("http://127.0.0.1:3780/?app=1", "player2-profile");
        status.Text = "Second window opened. Use a different investigator name.";
      });
    }

    void OpenSetup(object sender, EventArgs e)
    {
      // Prefer the setup EXE; fall back to the PowerShell script.
      string setupExe = Path.Combine(root, "dist", "WhoTurnedZombie-Setup.exe");
      if (File.Exists(setupExe))
      {
        Process.Start(new ProcessStartInfo { FileName = setupExe, WorkingDirectory = root });
        return;
      }
      string fallback = Path.Combine(root, "Setup.ps1");
      if (!File.Exists(fallback))
      {
        MessageBox.Show(this, "Setup is missing. Keep this exe next to the game folder.", "Who Turned Zombie?");
        return;
      }
      // Bypass applies only to this powershell process, and the quoted path still works when the
      // game folder contains spaces.
      Process.Start(new ProcessStartInfo
      {
        FileName = "powershell.exe",
        Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + fallback + "\"",
        WorkingDirectory = root
      });
    }

    void ShowAbout(object sender, EventArgs e)
    {
      using (AboutForm about = new AboutForm())
        about.ShowDialog(this);
    }

    void OpenDiscord(object sender, EventArgs e)
    {
      GamePaths.OpenDiscord(root);
    }

    void CopyInvite(object sender, EventArgs e)
    {
      try
      {
        // Only the first address is copied; an empty result is reported instead of clearing the
        // clipboard.
        string[] urls = GamePaths.LanUrls();
        if (urls == null || urls.Length == 0)
        {
          status.Text = "No network address found on this PC.";
          return;
        }
        // Clipboard.SetText can throw, for example when another program holds the clipboard; the
        // catch reports that in status.
        Clipboard.SetText(urls[0]);
        status.Text = "Invite address copied. Paste it to your friends privately (it is not shown here on purpose).";
      }
      catch (Exception ex)
      {
        status.Text = "Could not copy: " + ex.Message;
      }
    }

    // Player copies only: offer a one-click install with Desktop + Start-menu
    // shortcuts. Asks once; the Install button stays available after.
    void OfferFirstInstall()
    {
      if (GamePaths.CanHost(root)) return;          // a server copy doesn't install itself
      if (GamePaths.IsInstalledCopy()) return;      // already running from the installed spot
      // The marker is written before the question is shown, so a dismissed dialog is not asked
      // again; if writing fails, the empty catch means the offer returns next start.
      string asked = Path.Combine(GamePaths.AppData(), "install-asked.txt");
      if (File.Exists(asked)) return;
      try
      {
        Directory.CreateDirectory(GamePaths.AppData());
        File.WriteAllText(asked, DateTime.Now.ToString("o"));
      }
      catch { }
      DialogResult pick = MessageBox.Show(this,
        "Install WTZ Launcher on this PC?" + Environment.NewLine + Environment.NewLine +
        "It adds a Desktop and Start menu shortcut. No admin rights needed. You can also install later with the Install button.",
        "WTZ Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (pick == DialogResult.Yes) InstallNow(false);
    }

    // Install (or repair) the launcher + shortcuts, then run the installed copy.
    void InstallNow(bool fromButton)
    {
      try
      {
        UseWaitCursor = true;
        string installedExe = GamePaths.InstallSelf();
        GamePaths.EnsureIcon();
        GamePaths.InstallShortcuts(root);
        UseWaitCursor = false;
        // This copy relaunches only when the installed exe exists and this process is not already
        // that copy. Running from a download folder, for example, starts the installed copy and
        // closes this one; otherwise only the status changes.
        if (!string.IsNullOrEmpty(installedExe) && File.Exists(installedExe) && !GamePaths.IsInstalledCopy())
        {
          MessageBox.Show(this, "Installed! WTZ Launcher is on your Desktop and in the Start menu." + Environment.NewLine + "It will open from there now.", "WTZ Launcher");
          Process.Start(new ProcessStartInfo { FileName = installedExe, WorkingDirectory = Path.GetDirectoryName(installedExe) });
          Close();
          return;
        }
        status.Text = fromButton ? "Repaired: launcher and shortcuts are up to date." : "Installed.";
      }
      catch (Exception ex)
      {
        // The wait cursor is reset here too, because an exception skips the reset inside try.
        UseWaitCursor = false;
        MessageBox.Show(this, "Install failed: " + ex.Message, "WTZ Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    Label Mini(string text, int x, int y)
    {
      return new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = BrandArt.Gold };
    }

    TextBox Field(int x, int y, int w)
    {
      return new TextBox
      {
        Location = new Point(x, y),
        Size = new Size(w, 28),
        BackColor = BrandArt.Panel,
        ForeColor = BrandArt.Paper,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 11f)
      };
    }

    Button AddBtn(string text, int x, int y, int w, Color bg, Color fg, EventHandler click)
    {
      Button b = new Button();
      b.Text = text;
      b.Location = new Point(x, y);
      b.Size = new Size(w, 44);
      BrandArt.StyleButton(b, bg, fg);
      // Only the button labelled PLAY gets the larger 13-point font.
      b.Font = new Font("Segoe UI", text == "PLAY" ? 13f : 9.5f, FontStyle.Bold);
      b.Click += click;
      Controls.Add(b);
      return b;
    }

    // Make the layout resize-friendly: top-right stuff stays pinned, the news panel and server list grow.
    void ApplyAnchors()
    {
      foreach (Control c in Controls)
      {
        // The logo and mascot picture boxes and the Settings button follow the right edge.
        if (c is PictureBox || "topright".Equals(c.Tag))
        {
          c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }
        else if ("news".Equals(c.Tag))
        {
          // The news head keeps its height while the news box also anchors to the bottom, so only
          // the box grows taller.
          c.Anchor = AnchorStyles.Top | AnchorStyles.Right | (c is TextBox ? AnchorStyles.Bottom : AnchorStyles.None);
        }
        else if (c == list)
        {
          // The server list is the one control stretched both ways and absorbs all extra space.
          c.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        }
        else if (c.Top < list.Top)
        {
          c.Anchor = AnchorStyles.Top | AnchorStyles.Left;  // the title block at the top-left
        }
        else
        {
          // Infer left/right sizing from the widget's own width.
          bool fullWidth = (c == urlBox || c == status) || (c is Label && c.Width > 400);
          // The Music button at x 816 is rightish and gets Bottom and Right. urlBox and status get
          // Bottom, Left and Right so they stretch. bugNote, 500 wide, counts as full-width even
          // at x 456.
          bool rightish = c.Left > 600 && !fullWidth;
          c.Anchor = AnchorStyles.Bottom | (rightish ? AnchorStyles.Right : AnchorStyles.Left) | (fullWidth ? AnchorStyles.Right : AnchorStyles.None);
        }
      }
    }

    /// <summary>
    /// Holds width,height, with ,max appended when the window closed maximized.
    /// </summary>
    string WindowFile() { return Path.Combine(GamePaths.AppData(), "launcher-window.txt"); }

    void RestoreWindowSize()
    {
      try
      {
        // A missing value or a bad number falls into the empty catch and keeps the scaled default
        // size.
        if (!File.Exists(WindowFile())) return;
        string[] parts = File.ReadAllText(WindowFile()).Trim().Split(',');
        int w = int.Parse(parts[0]), h = int.Parse(parts[1]);
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;   // fit the monitor the window opens on
        // A size outside the minimum or the working area of the monitor under the cursor is
        // ignored; 1200,900 on a working area 728 high fails the height test. An accepted size is
        // centred on that area.
        if (w >= MinimumSize.Width && h >= MinimumSize.Height && w <= area.Width && h <= area.Height)
        {
          StartPosition = FormStartPosition.Manual;
          Size = new Size(w, h);
          Location = new Point(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2);
        }
        // The maximized flag applies even when the saved size was rejected.
        if (parts.Length > 2 && parts[2] == "max") WindowState = FormWindowState.Maximized;  // last session was maximized
      }
      catch { }
    }

    void SaveWindowSize()
    {
      try
      {
        // RestoreBounds keeps the normal-window size when the window is maximized or minimized, so
        // the next start restores a sensible size.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Directory.CreateDirectory(GamePaths.AppData());
        File.WriteAllText(WindowFile(), b.Width + "," + b.Height + (WindowState == FormWindowState.Maximized ? ",max" : ""));
      }
      catch { }
    }

    string MusicFile() { return Path.Combine(GamePaths.AppData(), "launcher-music.txt"); }

    bool MusicWanted()
    {
      // Music defaults to on: a missing file, an unreadable file or any text other than off all
      // count as wanted.
      try { return !File.Exists(MusicFile()) || File.ReadAllText(MusicFile()).Trim() != "off"; }
      catch { return true; }
    }

    void StartMusic()
    {
      try
      {
        if (theme == null)
        {
          Assembly a = Assembly.GetExecutingAssembly();
          Stream s = a.GetManifestResourceStream("WtzTheme.wav");
          // A missing resource leaves theme null, so the next call looks for it again.
          if (s == null) { UpdateMusicButton(); return; }
          theme = new System.Media.SoundPlayer(s);
          theme.Load();
        }
        theme.PlayLooping();
        musicPlaying = true;
      }
      catch { musicPlaying = false; }
      UpdateMusicButton();
    }

    void StopMusic()
    {
      try { if (theme != null) theme.Stop(); }
      catch { }
      musicPlaying = false;
      UpdateMusicButton();
    }

    void UpdateMusicButton()
    {
      if (musicBtn != null) musicBtn.Text = musicPlaying ? "Music: On" : "Music: Off";
    }

    void ToggleMusic(object sender, EventArgs e)
    {
      if (musicPlaying) StopMusic(); else StartMusic();
      try
      {
        Directory.CreateDirectory(GamePaths.AppData());
        // The saved choice follows the actual outcome, so a start that failed is recorded as off.
        File.WriteAllText(MusicFile(), musicPlaying ? "on" : "off");
      }
      catch { }
    }

    // Load the news and patch notes in the background, then show them.
    void LoadNewsAsync()
    {
      ThreadPool.QueueUserWorkItem(delegate
      {
        string line, text;
        LauncherInfo.LoadNews(out line, out text);
        try
        {
          BeginInvoke((MethodInvoker)delegate
          {
            // The form may have closed while news was loading.
            if (IsDisposed) return;
            newsHead.Text = string.IsNullOrEmpty(line) ? "NEWS & PATCH NOTES" : line;
            // The head turns green only when the line contains ONLINE and does not contain
            // OFFLINE, both matched case-sensitively.
            newsHead.ForeColor = (line.IndexOf("ONLINE", StringComparison.Ordinal) >= 0 && line.IndexOf("OFFLINE", StringComparison.Ordinal) < 0)
              ? BrandArt.Slime : BrandArt.Gold;
            newsBox.Text = text;
          });
        }
        catch { }
      });
    }

    // Check for an update in the background; restart when one was applied.
    void CheckForUpdateAsync()
    {
      // Patcher.CleanUp runs synchronously on the UI thread before the check is queued.
      Patcher.CleanUp();
      ThreadPool.QueueUserWorkItem(delegate
      {
        string note = null;
        bool restart = false;
        try { note = Patcher.CheckAndApply(out restart); }
        catch { restart = false; }
        // With no note and no restart, the UI is not touched at all.
        if (note == null && !restart) return;
        try
        {
          BeginInvoke((MethodInvoker)delegate
          {
            if (IsDisposed) return;
            if (note != null) status.Text = note;
            if (restart)
            {
              skipSaveSize = false;
              StopMusic();
              // Restart closes this form, so FormClosing saves the current size before the new
              // process starts.
              Application.Restart();
            }
          });
        }
        catch { }
      });
    }

    void CloseIfWanted()
    {
      if (!LauncherInfo.GetOption("close-on-play", false)) return;
      // The local UI timer closes the form 4.5 seconds later on its first tick and stops itself
      // there, so it fires only once.
      System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
      t.Interval = 4500;   // let the game window open first
      t.Tick += delegate { t.Stop(); Close(); };
      t.Start();
    }

    void OpenSettings(object sender, EventArgs e)
    {
      using (SettingsForm form = new SettingsForm(MusicWanted(), LauncherInfo.GetOption("close-on-play", false)))
      {
        form.ShowDialog(this);
        // Uninstall closes the launcher at once and skips saving every other setting.
        if (form.Uninstalled) { StopMusic(); Close(); return; }
        LauncherInfo.SetOption("close-on-play", form.CloseOnPlay);
        LauncherInfo.SetOption("start-fullscreen", form.StartFullscreen);
        try
        {
          Directory.CreateDirectory(GamePaths.AppData());
          File.WriteAllText(MusicFile(), form.MusicOn ? "on" : "off");
        }
        catch { }
        if (form.MusicOn && !musicPlaying) StartMusic();
        if (!form.MusicOn && musicPlaying) StopMusic();
        if (form.RepairRequested) InstallNow(true);
        // The new scale is applied only in the constructor, so the saved window size is deleted,
        // skipSaveSize stops the closing handler from writing it back, and the launcher restarts.
        if (form.SizeChanged)
        {
          // Save the new size and reopen.
          LauncherInfo.SetText("size", form.SizeChoice);
          try { File.Delete(WindowFile()); } catch { }
          skipSaveSize = true;
          StopMusic();
          Application.Restart();
        }
      }
    }
  }
}
