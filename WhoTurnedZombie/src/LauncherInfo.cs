using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace WhoTurnedZombie
{
    // Option flags are plain files in the launcher's data folder.
    public static class LauncherInfo
    {
        // Bump this to make every launcher ask again, for example after changing
        // the rules.
        public const string TermsVersion = "2026-10-24";

        private static string Flag(string name)
        {
            return Path.Combine(GamePaths.AppData(), name);
        }

        public static bool GetOption(string name, bool fallback)
        {
            try
            {
                string p = Flag("launcher-" + name + ".txt");
                if (!File.Exists(p)) return fallback;
                return File.ReadAllText(p).Trim() == "on";
            }
            catch { return fallback; }
        }

        public static void SetOption(string name, bool on)
        {
            try
            {
                Directory.CreateDirectory(GamePaths.AppData());
                File.WriteAllText(Flag("launcher-" + name + ".txt"), on ? "on" : "off");
            }
            catch { }
        }

        // Text of a resource embedded in the launcher, or FALLBACK if it is
        // missing for any reason.
        public static string Embedded(string name, string fallback)
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return fallback;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return fallback; }
        }

        // Named text that is NOT an on/off option.
        public static string GetText(string name, string fallback)
        {
            try
            {
                string p = Flag("launcher-" + name + ".txt");
                return File.Exists(p) ? File.ReadAllText(p).Trim() : fallback;
            }
            catch { return fallback; }
        }

        public static void SetText(string name, string value)
        {
            try
            {
                Directory.CreateDirectory(GamePaths.AppData());
                File.WriteAllText(Flag("launcher-" + name + ".txt"), value);
            }
            catch { }
        }

        // Where "the Desktop" actually is. Reading %USERPROFILE% alone would
        // give C:\Users\<name>\Desktop, but that is wrong whenever Windows has
        // the Desktop folder redirected or has been switched to another language.
        internal static string[] DesktopDirs()
        {
            return new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
            };
        }

        internal static string MenuDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Who Turned Zombie");
        }

        public static bool DesktopShortcutExists()
        {
            foreach (string d in DesktopDirs())
            {
                try { if (!String.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "WTZ Launcher.lnk"))) return true; }
                catch { }
            }
            return false;
        }

        public static bool StartMenuShortcutExists()
        {
            try { return File.Exists(Path.Combine(MenuDir(), "WTZ Launcher.lnk")); }
            catch { return false; }
        }

        public static bool SetDesktopShortcut(bool on, string root)
        {
            if (!on)
            {
                foreach (string d in DesktopDirs())
                {
                    try { string p = Path.Combine(d, "WTZ Launcher.lnk"); if (File.Exists(p)) File.Delete(p); }
                    catch { }
                }
                return true;
            }
            if (DesktopShortcutExists()) return true;
            string exe = GamePaths.GameExe(root);
            string ico = GamePaths.EnsureIcon();
            foreach (string d in DesktopDirs())
            {
                if (String.IsNullOrEmpty(d)) continue;
                if (GamePaths.CreateShortcut(
                    Path.Combine(d, "WTZ Launcher.lnk"),
                    exe, "", Path.GetDirectoryName(exe), ico)) return true;
            }
            return false;
        }

        public static bool SetStartMenuShortcut(bool on, string root)
        {
            string path = Path.Combine(MenuDir(), "WTZ Launcher.lnk");
            if (!on)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch { }
                return true;
            }
            if (File.Exists(path)) return true;
            try { Directory.CreateDirectory(MenuDir()); } catch { }
            string exe = GamePaths.GameExe(root);
            return GamePaths.CreateShortcut(
                path, exe, "", Path.GetDirectoryName(exe), GamePaths.EnsureIcon());
        }

        // ---------- HOUSE RULES ----------
        // Accepted once per launcher install, and again whenever TermsVersion
        // changes.
        public static bool TermsAccepted()
        {
            try { return File.Exists(Flag("terms-accepted.txt")) && File.ReadAllText(Flag("terms-accepted.txt")).Trim() == TermsVersion; }
            catch { return false; }
        }

        public static void AcceptTerms()
        {
            try { Directory.CreateDirectory(GamePaths.AppData()); File.WriteAllText(Flag("terms-accepted.txt"), TermsVersion); }
            catch { }
        }

        // GET <url> without sending anything sensitive. Returns null if there is
        // no network or the server cannot be reached - callers treat NULL as
        // "just show what we already had".
        public static string Fetch(string url, int timeoutMs)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "WTZ-Launcher/1.0";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch { return null; }
        }

        // Pick one integer out of a small JSON body without pulling in a JSON
        // library - the server's /health answer is a few flat numbers.
        private static int JsonInt(string raw, string key)
        {
            if (raw == null) return -1;
            int i = raw.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return -1;
            int colon = raw.IndexOf(':', i);
            if (colon < 0) return -1;
            int j = colon + 1;
            while (j < raw.Length && (raw[j] == ' ')) j++;
            int e = j;
            while (e < raw.Length && char.IsDigit(raw[e])) e++;
            int v;
            return int.TryParse(raw.Substring(j, e - j), out v) ? v : -1;
        }

        // Whether the official server is up right now and how many are in it,
        // plus the patch-note text. A local or self-hosted config has no
        // official server to talk to, so it falls back to what shipped inside
        // the launcher.
        public static void LoadNews(out string statusLine, out string news)
        {
            news = null;
            statusLine = "";
            GameServer official = null;
            try { official = GamePaths.OfficialServer(); }
            catch { }
            string web = official == null ? "" : GamePaths.Normalize(official.Url ?? "");
            if (!String.IsNullOrEmpty(web) && !GamePaths.IsLocal(web))
            {
                string health = Fetch(web.TrimEnd('/') + "/health", 5000);
                if (health != null && health.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                {
                    int online = JsonInt(health, "online");
                    statusLine = "OFFICIAL SERVER: ONLINE" + (online >= 0 ? "  -  " + online + (online == 1 ? " player" : " players") : "");
                    news = Fetch(web.TrimEnd('/') + "/news.txt", 5000);
                }
                else statusLine = "OFFICIAL SERVER: OFFLINE - try again soon";
            }
            if (String.IsNullOrEmpty(news)) news = Embedded("WtzNews.txt", "News and patch notes appear here when you are online.");
            news = news.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        // Opens the launcher's data folder.
        public static void OpenLogs()
        {
            try { Directory.CreateDirectory(GamePaths.AppData()); Process.Start(new ProcessStartInfo { FileName = GamePaths.AppData(), UseShellExecute = true }); }
            catch { }
        }

        public static bool CanUninstall()
        {
            return !GamePaths.CanHost(GamePaths.Root()) && Directory.Exists(GamePaths.InstallDir());
        }

        public static void Uninstall(bool removeAccount)
        {
            string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Who Turned Zombie");
            try { if (Directory.Exists(menu)) Directory.Delete(menu, true); } catch { }
            foreach (string desk in new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop"),
            })
            {
                try { string s = Path.Combine(desk, "WTZ Launcher.lnk"); if (File.Exists(s)) File.Delete(s); }
                catch { }
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WhoTurnedZombie", false); } catch { }
            string data = GamePaths.AppData();
            try
            {
                if (Directory.Exists(data))
                {
                    foreach (string f in Directory.GetFiles(data))
                    {
                        // Keep the wallet (and its detached backup) unless the player
                        // asked for the whole thing to go.
                        if (!removeAccount && (String.Equals(Path.GetFileName(f), "wallet.txt", StringComparison.OrdinalIgnoreCase)
                            || Path.GetFileName(f).StartsWith("wallet.dat", StringComparison.OrdinalIgnoreCase))) continue;
                        try { File.Delete(f); } catch { }
                    }
                    foreach (string d in Directory.GetDirectories(data)) { try { Directory.Delete(d, true); } catch { } }
                }
            }
            catch { }
            // The game EXE cannot delete its own folder while it is running.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Who Turned Zombie.exe")))
            { try { p.Kill(); p.WaitForExit(3000); } catch { } }
            // Detached and delayed so the folder goes once the launcher itself has exited.
            string dir = GamePaths.InstallDir();
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + dir + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch { }
        }
    }
}
