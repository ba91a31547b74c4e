using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    // Where things live: the data folder, the install folder, the host root, the
    // server list, shortcuts, and the windows the game opens in.
    public static class GamePaths
    {
        private const string LauncherExe = "WTZ Launcher.exe";

        // Why the last EnsureServer failed, for the message the launcher shows.
        public static string LastServerError;

        private static string Local()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static string AppData()
        {
            return Path.Combine(Local(), "WhoTurnedZombie");
        }

        // Per-user, so installing needs no admin rights.
        public static string InstallDir()
        {
            return Path.Combine(Local(), "Programs", "WTZ Launcher");
        }

        private static string Me()
        {
            return Application.ExecutablePath;
        }

        private static bool SameDir(string a, string b)
        {
            // Both paths are made full, trailing separators are cut, and case is ignored, so
            // "C:\A\" and "c:\a" are the same folder.
            return String.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsInstalledCopy()
        {
            // A path that cannot be resolved counts as not installed.
            try { return SameDir(Path.GetDirectoryName(Me()), InstallDir()); }
            catch { return false; }
        }

        // A host copy sits in (or below) the game's files, which carry the server's source.
        public static bool CanHost(string root)
        {
            return !String.IsNullOrEmpty(root) && File.Exists(Path.Combine(root, "server.js"));
        }

        public static string Root()
        {
            string mine = Path.GetDirectoryName(Me());
            // Walks from the exe's folder up to the drive root, and the first folder holding
            // server.js wins. If none does, the exe's own folder is the root.
            for (DirectoryInfo d = new DirectoryInfo(mine); d != null; d = d.Parent)
                if (CanHost(d.FullName)) return d.FullName;
            return mine;
        }

        // What shortcuts and PLAY start: a host runs this very exe, a player the installed one.
        public static string GameExe(string root)
        {
            return CanHost(root) ? Me() : Path.Combine(InstallDir(), LauncherExe);
        }

        public static void LaunchGame(string root)
        {
            string exe = GameExe(root);
            Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe) });
        }

        public static string InstallSelf()
        {
            string target = Path.Combine(InstallDir(), LauncherExe);
            // A host never copies itself; it keeps running beside the game's files.
            if (CanHost(Root())) return Me();
            // Already running from the install folder, so there is nothing to copy.
            if (IsInstalledCopy()) return target;
            Directory.CreateDirectory(InstallDir());
            // Overwrites an older copy in place.
            File.Copy(Me(), target, true);
            return target;
        }

        public static string EnsureIcon()
        {
            string ico = Path.Combine(AppData(), "WTZ Launcher.ico");
            // An existing icon is kept as it is.
            if (File.Exists(ico)) return ico;
            Directory.CreateDirectory(AppData());
            using (Bitmap mark = BrandArt.MakeMark(64))
            using (Icon icon = BrandArt.ToIcon(mark))
            using (FileStream f = File.Create(ico))
                icon.Save(f);
            return ico;
        }

        public static void InstallShortcuts(string root)
        {
            // Throws so the setup step is marked failed and shows this message.
            if (!LauncherInfo.SetDesktopShortcut(true, root)) throw new IOException("Windows did not allow a Desktop shortcut here.");
            if (!LauncherInfo.SetStartMenuShortcut(true, root)) throw new IOException("Windows did not allow a Start menu shortcut here.");
        }

        // A shortcut made for an older launcher is written again, so it points at this one.
        public static void RefreshShortcutsIfOld(string root)
        {
            try
            {
                DateTime exe = File.GetLastWriteTimeUtc(GameExe(root));
                foreach (string d in LauncherInfo.DesktopDirs())
                {
                    string p = Path.Combine(d, "WTZ Launcher.lnk");
                    // Only shortcuts older than the exe are rewritten. Missing or newer ones are
                    // left alone.
                    if (File.Exists(p) && File.GetLastWriteTimeUtc(p) < exe) { File.Delete(p); LauncherInfo.SetDesktopShortcut(true, root); }
                }
                string m = Path.Combine(LauncherInfo.MenuDir(), "WTZ Launcher.lnk");
                if (File.Exists(m) && File.GetLastWriteTimeUtc(m) < exe) { File.Delete(m); LauncherInfo.SetStartMenuShortcut(true, root); }
            }
            catch { }
        }

        // A Windows shell link (.lnk) written byte by byte: header, LinkInfo with the
        // local target path, then the working folder, arguments and icon as strings.
        // Written by hand because COM is not there on every machine.
        public static bool CreateShortcut(string lnk, string target, string args, string workDir, string icon)
        {
            try
            {
                // Flag bits of the shell link header. The three optional strings below are written
                // in flag-bit order.
                int flags = 0x2 | 0x80;                             // HasLinkInfo, IsUnicode
                if (!String.IsNullOrEmpty(workDir)) flags |= 0x10;  // HasWorkingDir
                if (!String.IsNullOrEmpty(args)) flags |= 0x20;     // HasArguments
                if (!String.IsNullOrEmpty(icon)) flags |= 0x40;     // HasIconLocation
                // LocalBasePath is the target in the ANSI code page, nul-terminated.
                byte[] path = Encoding.Default.GetBytes(target + "\0");
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    // HeaderSize: 0x4C (76) bytes, the fixed size of the header.
                    w.Write(0x4C);
                    w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                    w.Write(flags);
                    w.Write(0x80);              // FILE_ATTRIBUTE_NORMAL
                    w.Write(new byte[24]);      // creation, access and write time
                    w.Write(0);                 // file size
                    w.Write(0);                 // icon index
                    w.Write(1);                 // SW_SHOWNORMAL
                    w.Write(new byte[12]);      // hot key and reserved
                    // LinkInfo: header, VolumeID (fixed drive, empty label), LocalBasePath, empty suffix.
                    int volume = 0x1C, basePath = volume + 17, suffix = basePath + path.Length;
                    // LinkInfoSize, header size, then flag 1 (VolumeID and LocalBasePath present).
                    w.Write(suffix + 1); w.Write(0x1C); w.Write(1);
                    // The offset to a network link is 0 because there is none.
                    w.Write(volume); w.Write(basePath); w.Write(0); w.Write(suffix);
                    // VolumeID: size 17, drive type 3 (fixed), serial 0, label offset 0x10, then
                    // an empty label.
                    w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                    // The common path suffix is a single nul byte.
                    w.Write(path); w.Write((byte)0);
                    foreach (string s in new string[] { workDir, args, icon })
                    {
                        if (String.IsNullOrEmpty(s)) continue;
                        // StringData gives a count of characters, not bytes, and has no
                        // terminator.
                        w.Write((ushort)s.Length);
                        w.Write(Encoding.Unicode.GetBytes(s));
                    }
                    w.Write(0);                 // terminal block
                    // The Start menu or Desktop folder may not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                    File.WriteAllBytes(lnk, ms.ToArray());
                }
                return true;
            }
            catch { return false; }
        }

        // ---------- SERVER LIST ----------
        private static string ServersFile()
        {
            return Path.Combine(AppData(), "servers.txt");
        }

        public static GameServer OfficialServer()
        {
            return new GameServer { Name = "Official server", Url = Normalize(LauncherInfo.GetText("official", "https://play.game-site.example")) };
        }

        public static List<GameServer> LoadServers()
        {
            List<GameServer> all = new List<GameServer>();
            // With no file yet, the list starts with the official server and is written out.
            bool changed = !File.Exists(ServersFile());
            if (changed) all.Add(OfficialServer());
            else
            {
                foreach (string line in File.ReadAllLines(ServersFile()))
                {
                    // Splits at the last bar, so a name may contain '|'. Addresses cannot, because
                    // LooksLikeAddress refuses it. Lines with no bar, or a bar first, are dropped
                    // and vanish on the next save.
                    int bar = line.LastIndexOf('|');
                    if (bar > 0) all.Add(new GameServer { Name = line.Substring(0, bar), Url = line.Substring(bar + 1).Trim() });
                }
            }
            // A host gets "This PC" at the top, unless some entry already points at this machine.
            if (CanHost(Root()) && !all.Exists(s => IsLocal(s.Url)))
            {
                all.Insert(0, new GameServer { Name = "This PC", Url = "local" });
                changed = true;
            }
            if (changed)
            {
                // A failed save is ignored, and the list is still returned.
                try { SaveServers(all); } catch { }
            }
            return all;
        }

        private static void SaveServers(List<GameServer> all)
        {
            Directory.CreateDirectory(AppData());
            List<string> lines = new List<string>();
            foreach (GameServer s in all) lines.Add(s.Name + "|" + s.Url);
            File.WriteAllLines(ServersFile(), lines.ToArray());
        }

        public static GameServer AddServer(string name, string url)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new ArgumentException("Give the server a name first.");
            if (!LooksLikeAddress(url)) throw new ArgumentException("That does not look like a server address. Paste it as host:port, for example 203.0.113.10:3780.");
            string norm = Normalize(url);
            List<GameServer> all = LoadServers();
            // Matches on the normalized address, ignoring case. Adding a known address renames
            // that entry instead of adding a duplicate.
            GameServer s = all.Find(x => String.Equals(Normalize(x.Url), norm, StringComparison.OrdinalIgnoreCase));
            if (s == null) { s = new GameServer { Url = norm }; all.Add(s); }
            s.Name = name;
            SaveServers(all);
            return s;
        }

        public static void RemoveServer(GameServer s)
        {
            List<GameServer> all = LoadServers();
            // Removes every entry whose normalized address matches, duplicates included.
            all.RemoveAll(x => String.Equals(Normalize(x.Url), Normalize(s.Url), StringComparison.OrdinalIgnoreCase));
            SaveServers(all);
        }

        // The active server is one line in the root, beside the launcher it belongs to.
        private static string ActiveFile(string root)
        {
            return Path.Combine(root, "active-server.txt");
        }

        public static void SetActive(string root, GameServer s)
        {
            WriteServer(root, s.Url);
        }

        public static void WriteServer(string root, string url)
        {
            // A failed write is ignored, and the previous active server stays.
            try { File.WriteAllText(ActiveFile(root), url); }
            catch { }
        }

        public static string ReadServer(string root)
        {
            try
            {
                string url = File.Exists(ActiveFile(root)) ? File.ReadAllText(ActiveFile(root)).Trim() : "";
                // A missing, empty or unreadable file gives null.
                return url.Length == 0 ? null : url;
            }
            catch { return null; }
        }

        public static string Normalize(string url)
        {
            string t = (url ?? "").Trim().TrimEnd('/');
            if (t.Length == 0 || String.Equals(t, "local", StringComparison.OrdinalIgnoreCase)) return t.ToLowerInvariant();
            return t.IndexOf("://", StringComparison.Ordinal) < 0 ? "http://" + t : t;
        }

        public static bool IsLocal(string url)
        {
            string n = Normalize(url);
            Uri u;
            return n == "local" || (Uri.TryCreate(n, UriKind.Absolute, out u) && (u.Host == "localhost" || u.Host == "127.0.0.1"));
        }

        public static bool LooksLikeAddress(string text)
        {
            string t = (text ?? "").Trim();
            Uri u;
            // Spaces, tabs and '|' are refused, because '|' separates name from address in
            // servers.txt.
            return t.Length > 0 && t.IndexOfAny(new char[] { ' ', '\t', '|' }) < 0
                && Uri.TryCreate(Normalize(t), UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.Host.Length > 0;
        }

        // ---------- THE GAME ----------
        private const string LocalGame = "http://127.0.0.1:3780";

        private static bool Healthy()
        {
            // Waits up to 2 s. A null reply, or one without "ok":true, counts as not running.
            string h = LauncherInfo.Fetch(LocalGame + "/health", 2000);
            return h != null && h.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
        }

        // Starts the game's server from the host root unless one already answers.
        public static bool EnsureServer(string root)
        {
            // A server that already answers, from any earlier start, is reused.
            if (Healthy()) return true;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "node",
                    Arguments = "server.js",
                    WorkingDirectory = root,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch (Exception ex)
            {
                // Start fails, for example, when no node executable can be found.
                LastServerError = "Node.js is needed to host: " + ex.Message;
                return false;
            }
            // Polls 40 times at 250 ms, about 10 s plus up to 2 s per health check.
            for (int i = 0; i < 40; i++)
            {
                Thread.Sleep(250);
                if (Healthy()) return true;
            }
            LastServerError = "The game server did not answer on port 3780.";
            return false;
        }

        public static string RuntimeExe()
        {
            string exe = Path.Combine(InstallDir(), "client", "Who Turned Zombie.exe");
            return File.Exists(exe) ? exe : null;
        }

        public static void OpenWindow(string url, string profile)
        {
            string exe = RuntimeExe();
            if (exe == null)
            {
                // Without the game client, the address opens with the shell's default handler.
                // Failures are ignored.
                try { Process.Start(url); } catch { }
                return;
            }
            // Each profile name gets its own folder under AppData. Both values are quoted because
            // they may hold spaces.
            string args = "\"" + url + "\" --profile \"" + Path.Combine(AppData(), profile) + "\"";
            if (LauncherInfo.GetOption("start-fullscreen", true)) args += " --fullscreen";
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = args, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
        }

        public static string[] LanUrls()
        {
            List<string> urls = new List<string>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork) urls.Add("http://" + a.Address + ":3780");
            }
            return urls.ToArray();
        }

        // ---------- COMMUNITY ----------
        public static string CommunityLabel(string root, string key, string fallback)
        {
            try
            {
                string file = Path.Combine(root, "community.txt");
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file))
                    {
                        // Lines read as key=value, and the first match wins. eq > 0 requires a
                        // non-empty key, and the value may itself contain '='.
                        int eq = line.IndexOf('=');
                        if (eq > 0 && line.Substring(0, eq).Trim() == key) return line.Substring(eq + 1).Trim();
                    }
            }
            catch { }
            return fallback;
        }

        public static void OpenDiscord(string root)
        {
            try { Process.Start(CommunityLabel(root, "discord", OfficialServer().Url + "/discord")); }
            catch { }
        }

        // ---------- WINDOW SIZE ----------
        public static void FitToScreen(Form form)
        {
            try
            {
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Fits the form into 94% of the width and 92% of the height of the screen under
                // the cursor, never enlarging it. For 980x620 in a 1280x600 area, f = min(1.23,
                // 0.89) = 0.89.
                float f = Math.Min(1.0f, Math.Min(wa.Width * 0.94f / form.Width, wa.Height * 0.92f / form.Height));
                // Within half a percent of full size, the form keeps its size and position.
                if (f >= 0.995f) return;
                ScaleBy(form, f);
                form.StartPosition = FormStartPosition.Manual;
                // Re-centred because the scaled form no longer matches its start position.
                form.Location = new Point(wa.X + (wa.Width - form.Width) / 2, wa.Y + (wa.Height - form.Height) / 2);
            }
            catch { }
        }

        public static void ScaleBy(Form form, float f)
        {
            if (f == 1f) return;
            form.Scale(new SizeF(f, f));
            foreach (Control c in form.Controls)
                c.Font = new Font(c.Font.FontFamily, Math.Max(6.5f, c.Font.Size * f), c.Font.Style);
        }
    }
}
