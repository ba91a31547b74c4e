using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using WhoTurnedZombie;
using Xunit;

namespace WtzTests
{
    // The jobs that reach the game's server, the game client and cmd.exe, run against the stand-ins in stubs/.
    public class OnlineTests
    {
        /// <summary>
        /// This is a different loopback address and port from the Sandbox's closed official port,
        /// so the official server answers only when OfficialServer starts it.
        /// </summary>
        const string Official = "http://127.0.0.2:37801";
        /// <summary>
        /// The launcher built beside the tests, copied in wherever a test needs a real installed
        /// copy.
        /// </summary>
        static string Launcher { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WTZ Launcher.exe"); } }

        // The official server stand-in, serving FILES (name, text) from a folder of its own.
        static Process OfficialServer(Sandbox box, params string[] files)
        {
            string dir = Path.Combine(box.Dir, "official");
            // FILES alternates name and text, so files[i] is a path under the server's folder and
            // files[i + 1] is its contents.
            for (int i = 0; i < files.Length; i += 2) Sandbox.Write(Path.Combine(dir, files[i]), files[i + 1]);
            LauncherInfo.SetText("official", Official);
            // Server waits for /health to answer and fails the test if it does not within 10
            // seconds.
            return Stubs.Server(dir, "127.0.0.2", 37801);
        }

        // A release of NEWBYTES as build 2; SHA is what the manifest claims for it.
        static string[] Release(string newBytes, string sha, string engine)
        {
            // The manifest lists the build, the engine stamp, then name|length|hash of the new
            // launcher. Passing a SHA that does not match NEWBYTES gives a release whose file
            // fails its check.
            return new[] { "client/WTZ Launcher.exe", newBytes,
                "client/manifest.txt", "build=2\nengine=" + engine + "\nlauncher=WTZ Launcher.exe|" + newBytes.Length + "|" + sha + "\n" };
        }

        static string Sha(string text)
        {
            // The result is the uppercase hex of the SHA-256 of the UTF-8 bytes with
            // BitConverter's hyphens removed: 64 characters for the 32-byte hash.
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        static string HostRoot(Sandbox box, string community)
        {
            // A fresh folder per call, so each host root holds only what this helper puts there.
            string root = Path.Combine(box.Dir, "game-" + Guid.NewGuid().ToString("N"));
            // Sandbox.Write returns the community.txt path; swapping its file name gives the place
            // server.js is copied to, beside it.
            File.Copy(Stubs.File("server.js"), Sandbox.Write(Path.Combine(root, "community.txt"), community).Replace("community.txt", "server.js"));
            return root;
        }

        [Fact]
        public void PlayAndSecondWindowOpenTheClientOnAFriendsServerEachWithItsProfile()
        {
            using (new Sandbox())
            {
                string opened = Sandbox.InstallClient();
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () =>
                    {
                        TextBox[] fields = Ui.All<TextBox>(form).Where(t => !t.ReadOnly).ToArray();
                        // fields[1] is the address box, the second editable text box.
                        fields[1].Text = "203.0.113.10:3780";
                        Ui.Find<Button>(form, "Save server").PerformClick();
                        Ui.Find<Button>(form, "PLAY").PerformClick();
                        // Second window starts another client with its own profile folder while
                        // the first runs.
                        Ui.Find<Button>(form, "Second window").PerformClick();
                    });
                });
                // Each started client adds one line to opened.txt, so two lines mean both have
                // started; up to 5 seconds are allowed.
                Assert.True(Ui.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, 5000));
                // The two clients run side by side, so either may record its line first.
                string[] profiles = { "client-profile", "player2-profile" };
                Assert.Equal(profiles.Select(p => "http://203.0.113.10:3780/?app=1 --profile " + Path.Combine(GamePaths.AppData(), p) + " --fullscreen"),
                    File.ReadAllLines(opened).OrderBy(l => l));
                // PLAY writes the active server into the launcher's root, here the test host's
                // folder, which Sandbox.Dispose cleans up.
                Assert.Equal("http://203.0.113.10:3780", GamePaths.ReadServer(GamePaths.Root()));
            }
        }

        [Fact]
        public void HostStartsTheGameServerInTheRootAndOpensTheHostWindow()
        {
            using (Sandbox box = new Sandbox())
            {
                string opened = Sandbox.InstallClient(), root = HostRoot(box, "");
                try
                {
                    Assert.Contains(LauncherTests.Drive(box, root, "Host on this PC"), t => t.StartsWith("Hosting on this PC."));
                    Assert.Contains("\"ok\":true", LauncherInfo.Fetch("http://127.0.0.1:3780/health", 2000));
                }
                finally { Stubs.StopServersFor(box); }
                // The host window gets its own host-profile and starts fullscreen.
                Assert.Equal("http://127.0.0.1:3780/?app=1 --profile " + Path.Combine(GamePaths.AppData(), "host-profile") + " --fullscreen",
                    File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void CopyInvitePutsTheLanAddressOnTheClipboardBesideTheRootsDiscordLabels()
        {
            using (Sandbox box = new Sandbox())
            {
                // community.txt gives the label, badge and blurb lines that the launcher shows for
                // this root.
                string[] shown = LauncherTests.Drive(box, HostRoot(box, "label=Our Discord\nbadge=Bugs here\nblurb=Tell us"), "Copy invite");
                Assert.Contains("clipboard=" + GamePaths.LanUrls().First(), shown);
                Assert.Contains("Invite address copied. Paste it to your friends privately (it is not shown here on purpose).", shown);
                // The address may appear only on the clipboard line, never in a label or button.
                Assert.DoesNotContain(shown, t => t.Contains(GamePaths.LanUrls().First()) && !t.StartsWith("clipboard="));
                // Label and badge share one line, joined by a spaced middle dot.
                Assert.Contains("Our Discord  ·  Bugs here", shown);
                Assert.Contains("Tell us", shown);
            }
        }

        [Fact]
        public void NewsShowsTheOfficialServersPlayersAndNewsThenOfflineWhenItIsDown()
        {
            using (Sandbox box = new Sandbox())
            {
                Process server = OfficialServer(box, "news.txt", "Patch 2: a new house");
                // Two app requests made before the window opens are what the launcher reports as 2
                // players below.
                LauncherInfo.Fetch(Official + "/?app=1", 2000);
                LauncherInfo.Fetch(Official + "/?app=1", 2000);
                string head = null, news = null;
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () =>
                    {
                        Label line = Ui.All<Label>(form).First(l => "news".Equals(l.Tag));
                        // The news line is found by its Tag and polled for up to 10 seconds until
                        // it starts with OFFICIAL; the values are asserted after the window
                        // closes.
                        Ui.Until(() => line.Text.StartsWith("OFFICIAL"), 10000);
                        head = line.Text;
                        news = Ui.All<TextBox>(form).First(t => "news".Equals(t.Tag)).Text;
                    });
                });
                Stubs.Stop(server);
                Assert.Equal("OFFICIAL SERVER: ONLINE  -  2 players", head);
                Assert.Equal("Patch 2: a new house", news);
                // With the server stopped, LoadNews returns the offline line and the placeholder
                // news directly, with no window.
                LauncherInfo.LoadNews(out head, out news);
                Assert.Equal("OFFICIAL SERVER: OFFLINE - try again soon", head);
                Assert.Equal("News and patch notes appear here when you are online.", news);
            }
        }

        [Fact]
        public void ANewerBuildIsDownloadedCheckedSwappedAndRestarted()
        {
            using (Sandbox box = new Sandbox())
            {
                // Accepting the terms first keeps the installed launcher from stopping at the
                // terms dialog.
                LauncherInfo.AcceptTerms();
                string exe = Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe");
                // Write creates the install folder and an empty file, which the copy of the real
                // launcher then overwrites.
                File.Copy(Launcher, Sandbox.Write(exe, ""), true);
                Process server = OfficialServer(box, Release("launcher build 2", Sha("launcher build 2"), ""));
                // The installed copy is started with no arguments and must exit within 60 seconds;
                // the server is stopped either way.
                try { Assert.True(Stubs.Mono(exe, "", 60)); }
                finally { Stubs.Stop(server); }
                Assert.Equal("launcher build 2", File.ReadAllText(exe));
                // The new bytes replace the exe, and the previous launcher is kept beside it as
                // .old.
                Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(exe + ".old"));
            }
        }

        [Fact]
        public void AnUpdateForAnotherEngineOrWithABadFileInstallsNothing()
        {
            using (Sandbox box = new Sandbox())
            {
                // This release claims the hash of other text, so its launcher file must fail the
                // check; its manifest names engine e40.
                Process server = OfficialServer(box, Release("launcher build 2", Sha("launcher build X"), "wtz;2;x64;e40"));
                Sandbox.InstallClient();
                // The installed client's runtime stamp names e39, an engine other than the
                // release's.
                string stamp = Sandbox.Write(Path.Combine(GamePaths.InstallDir(), "client", "wtz-runtime.txt"), "wtz;1;x64;e39");
                bool restart;
                try
                {
                    // The engine mismatch yields the message to fetch a new client, not an
                    // install.
                    Assert.Equal("A new WTZ Client is out - download it from our Discord to keep up to date.", Patcher.CheckAndApply(out restart));
                    File.WriteAllText(stamp, "wtz;2;x64;e40;extra");
                    // With this stamp the engine message is no longer returned, and with the file
                    // failing its hash CheckAndApply returns null.
                    Assert.Null(Patcher.CheckAndApply(out restart));
                }
                finally { Stubs.Stop(server); }
                // restart holds the value from the last call; no .new file is left beside the
                // running program after the bad download.
                Assert.False(restart);
                Assert.False(File.Exists(Application.ExecutablePath + ".new"));
            }
        }

        [Fact]
        public void UninstallKeepsTheWalletAndRemovesShortcutsAppsEntryAndInstallFolder()
        {
            using (new Sandbox())
            {
                string exe = Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe"), key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WhoTurnedZombie";
                File.Copy(Launcher, Sandbox.Write(exe, ""), true);
                Sandbox.Write(Path.Combine(GamePaths.AppData(), "wallet.txt"), "120 gold");
                // The desktop shortcut is made for the install folder, so the uninstall has one to
                // remove.
                Assert.True(LauncherInfo.SetDesktopShortcut(true, GamePaths.InstallDir()));
                // The Apps entry is a per-user Uninstall key, here in the test run's own registry.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                Assert.True(Stubs.Mono(exe, "--uninstall", 30));
                // Only wallet.txt may remain in the data folder; everything else the Sandbox and
                // launcher wrote there must be gone.
                Assert.Equal(new[] { "wallet.txt" }, Directory.GetFiles(GamePaths.AppData()).Select(Path.GetFileName));
                Assert.False(LauncherInfo.DesktopShortcutExists());
                // The install folder holds the exe that ran the uninstall, so its removal is
                // awaited for up to 15 seconds after that process exits.
                Assert.True(Ui.Until(() => !Directory.Exists(GamePaths.InstallDir()), 15000), "the install folder stayed");
                Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            }
        }
    }
}
