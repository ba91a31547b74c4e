using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    // The launcher's own patcher.
    //
    // A manifest lists the files that make up a release, each with a size and a
    // SHA-256, plus a build number. A higher build number is taken as permission
    // to download and install. Only the official address is used; a local address
    // is skipped outright. A signed launcher only accepts a new copy signed with
    // the same certificate.
    // Anything that does not line up stops the update and leaves the installed files alone.
    public static class Patcher
    {
        // The build the launcher baked into itself at compile time.
        public static int MyBuild()
        {
            int n;
            string raw = LauncherInfo.Embedded("WtzBuild.txt", "0");
            return int.TryParse(raw.Trim(), out n) ? n : 0;
        }

        // The engine part of a runtime stamp: its first four ';'-separated fields.
        private static string EnginePart(string stamp)
        {
            if (String.IsNullOrEmpty(stamp)) return "";
            string[] p = stamp.Trim().Split(';');
            return p.Length >= 4 ? String.Join(";", p, 0, 4).Trim() : stamp.Trim();
        }

        // GET a file as bytes - the manifest itself is text, but the launcher and
        // the package files have to arrive byte-for-byte.
        private static byte[] FetchBytes(string url, int timeoutMs)
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "WTZ-Launcher/1.0";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        private static string Sha(byte[] data)
        {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "");
        }

        // The Authenticode certificate hash of a signed file, or null if it has none.
        private static string Signer(string path)
        {
            try { return X509Certificate.CreateFromSignedFile(path).GetCertHashString(); }
            catch { return null; }
        }

        private static bool Good(byte[] data, string[] entry)
        {
            return data != null && entry.Length == 3
                && data.Length.ToString() == entry[1]
                && String.Equals(Sha(data), entry[2], StringComparison.OrdinalIgnoreCase);
        }

        // Returns a status line, or NULL when everything is already current.
        // RESTART is true only when an update was actually applied and we are
        // about to relaunch.
        public static string CheckAndApply(out bool restart)
        {
            restart = false;
            GameServer official = null;
            try { official = GamePaths.OfficialServer(); }
            catch { }
            string web = official == null ? "" : GamePaths.Normalize(official.Url ?? "");
            if (String.IsNullOrEmpty(web) || GamePaths.IsLocal(web)) return null;
            // A host builds the game from source: the downloadable build is not
            // what they are running, so it must never replace this install.
            if (GamePaths.CanHost(GamePaths.Root())) return null;

            // The manifest is a short text file. Each line is:  key=value
            //   build=310
            //   engine=<runtime stamp>
            //   launcher=<file>|<size>|<sha256>
            //   app=<relative path>|<size>|<sha256>   (zero or more)
            string me = Application.ExecutablePath;
            string baseUrl = web.TrimEnd('/') + "/client/";
            string raw = LauncherInfo.Fetch(baseUrl + "manifest.txt", 6000);
            if (String.IsNullOrEmpty(raw)) return null;             // offline: not an error

            int remoteBuild = 0;
            string remoteEngine = "";
            string[] remoteLauncher = null;
            List<string[]> apps = new List<string[]>();
            foreach (string line in raw.Split('\n'))
            {
                string t = line.Trim();
                int eq = t.IndexOf('=');
                if (eq <= 0) continue;
                string key = t.Substring(0, eq);
                string val = t.Substring(eq + 1);
                if (key == "build") Int32.TryParse(val, out remoteBuild);
                else if (key == "engine") remoteEngine = val;
                else if (key == "launcher") remoteLauncher = val.Split('|');
                else if (key == "app") apps.Add(val.Split('|'));
            }
            if (remoteBuild <= MyBuild() || remoteLauncher == null || remoteLauncher.Length != 3) return null;

            // A new launcher only takes effect when the installed runtime is the
            // engine the release was built for.
            string exe = GamePaths.RuntimeExe();
            string runtimeDir = exe == null ? null : Path.GetDirectoryName(exe);
            string stampFile = runtimeDir == null ? null : Path.Combine(runtimeDir, "wtz-runtime.txt");
            string current = "";
            try { if (stampFile != null && File.Exists(stampFile)) current = File.ReadAllText(stampFile); }
            catch { }
            if (runtimeDir != null && EnginePart(current) != EnginePart(remoteEngine))
                return "A new WTZ Client is out - download it from our Discord to keep up to date.";

            // A bad download or a tampered copy of the server must install NOTHING.
            byte[] launcherBytes = FetchBytes(baseUrl + Uri.EscapeDataString(remoteLauncher[0]), 120000);
            if (!Good(launcherBytes, remoteLauncher)) return null;
            Dictionary<string, byte[]> fetched = new Dictionary<string, byte[]>();
            foreach (string[] a in apps)
            {
                if (a.Length != 3) return null;
                string file = Path.GetFileName(a[0]);
                byte[] data = FetchBytes(baseUrl + "app/" + Uri.EscapeDataString(file), 30000);
                if (!Good(data, a)) return null;
                fetched[file] = data;
            }

            // Swapping a file the launcher is still executing is not possible directly,
            // so the new copy is staged beside it and the running file is moved aside.
            string stage = me + ".new";
            string old = me + ".old";
            try
            {
                File.WriteAllBytes(stage, launcherBytes);

                // A signed launcher only accepts a replacement signed with the same certificate.
                string before = Signer(me);
                if (before != null && !String.Equals(before, Signer(stage), StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(stage); } catch { }
                    return null;
                }

                // Changed packages land in the runtime's app folder before the game is
                // relaunched; a running game is closed first so it releases them.
                if (runtimeDir != null && fetched.Count > 0)
                {
                    string installApp = Path.Combine(runtimeDir, "resources", "app");
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Who Turned Zombie.exe")))
                    {
                        try { p.Kill(); p.WaitForExit(3000); } catch { }
                    }
                    foreach (KeyValuePair<string, byte[]> pkg in fetched)
                        File.WriteAllBytes(Path.Combine(installApp, pkg.Key + ".new"), pkg.Value);
                    foreach (KeyValuePair<string, byte[]> pkg in fetched)
                    {
                        string target = Path.Combine(installApp, pkg.Key);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(target + ".new", target);
                    }
                    if (!String.IsNullOrEmpty(remoteEngine))
                        File.WriteAllText(stampFile, remoteEngine.Trim());
                }
                try { if (File.Exists(old)) File.Delete(old); } catch { }
                File.Move(me, old);
                File.Move(stage, me);
                restart = true;
                return "Updated - restarting WTZ Launcher...";
            }
            catch
            {
                try { if (File.Exists(stage)) File.Delete(stage); } catch { }
                return null;
            }
        }

        // Called on every start: if the previous run left a ".old" behind, the update
        // has had a chance to settle and the leftover can go.
        public static void CleanUp()
        {
            try
            {
                string me = Application.ExecutablePath;
                string old = me + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }
    }
}
