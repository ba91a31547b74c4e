/*
 * Checks the launcher's terms, server list, addresses, shortcuts, settings and setup wizard, each
 * test inside its own Sandbox. Window tests build a LauncherForm or call Program.Main inside
 * Ui.Sta. They register Ui.When handlers before the click or start that opens a dialog, and act
 * inside Ui.Show once the window is on screen. Tests that need the launcher to act as an installed
 * or host copy use Drive, which runs the Driver program from that folder under Mono and reads back
 * its report. Shortcut files are checked by reading the shell link bytes directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using WhoTurnedZombie;
using Xunit;

namespace WtzTests
{
    public class LauncherTests
    {
        /// <summary>
        /// Both shortcuts the launcher writes share this file name; only the folder differs.
        /// </summary>
        static string Link(string dir) { return Path.Combine(dir, "WTZ Launcher.lnk"); }

        // The local target path that a shell link's LinkInfo names.
        static string LinkTarget(string lnk)
        {
            // A shell link starts with its header size, which must be 0x4C, followed by the shell
            // link class identifier; anything else fails here.
            byte[] b = File.ReadAllBytes(lnk);
            Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
            Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
            // These links carry no target ID list, so LinkInfo starts right after the header at
            // 0x4C; its field 16 bytes in is the offset of the local base path within LinkInfo.
            int start = 0x4C + BitConverter.ToInt32(b, 0x4C + 16);
            // The path is null-terminated in the system's default code page, so it is read from
            // start up to the first zero byte.
            return Encoding.Default.GetString(b, start, Array.IndexOf(b, (byte)0, start) - start);
        }

        // Copies the driver beside the launcher into FOLDER, clicks BUTTON there, returns what the window showed.
        internal static string[] Drive(Sandbox box, string folder, string button)
        {
            // The driver in the other process writes the report, and it is read back here after
            // that process exits; it sits in the sandbox folder, so Dispose removes it.
            string bin = AppDomain.CurrentDomain.BaseDirectory, report = Path.Combine(box.Dir, "report.txt");
            Directory.CreateDirectory(folder);
            // The launcher takes its root from the folder of the running program, so both programs
            // must sit in FOLDER for the driver to act as that copy; overwriting allows a folder
            // that already holds them.
            foreach (string f in new[] { "WTZ Launcher.exe", "WtzTests.exe" }) File.Copy(Path.Combine(bin, f), Path.Combine(folder, f), true);
            // Mono returns false if the driver still runs after 60 seconds, and the test fails
            // here before any report is read.
            Assert.True(Stubs.Mono(Path.Combine(folder, "WtzTests.exe"), "\"" + button + "\" \"" + report + "\"", 60));
            return File.ReadAllLines(report);
        }

        [Fact]
        public void TermsAreAskedUntilClosedWithCloseAndThenTheLauncherOpens()
        {
            using (new Sandbox())
            {
                // Shutting the window any other way declines, and the launcher exits.
                Ui.When<TermsForm>(f => f.Close());
                // When polls every 100 ms on a background thread for up to 30 seconds, so it is
                // set up before Main, which holds the STA thread until the launcher exits.
                Ui.Sta(() => Program.Main(new string[0]));
                Assert.False(LauncherInfo.TermsAccepted());
                // Esc goes as a key press does: the message loop hands its WM_KEYDOWN to the focused control first.
                Ui.When<TermsForm>(f =>
                {
                    Message esc = Message.Create(f.ActiveControl.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
                    f.ActiveControl.PreProcessMessage(ref esc);
                    // The assertion runs inside the When handler, so a failure is collected there
                    // and rethrown by Sta after Main returns.
                    Assert.Equal(DialogResult.No, f.DialogResult);
                });
                Ui.Sta(() => Program.Main(new string[0]));
                Assert.False(LauncherInfo.TermsAccepted());

                bool launcher = false;
                // Both handlers poll at the same time; a LauncherForm only appears once the terms
                // are accepted, and Close is the one way of the three tried here that accepts
                // them.
                Ui.When<TermsForm>(f => Ui.Find<Button>(f, "Close").PerformClick());
                Ui.When<LauncherForm>(f => { launcher = true; f.Close(); });
                Ui.Sta(() => Program.Main(new string[0]));
                Assert.True(LauncherInfo.TermsAccepted());
                Assert.True(launcher);
            }
        }

        [Fact]
        public void TermsAcceptedForAnotherVersionAskAgain()
        {
            using (new Sandbox())
            {
                // A stored acceptance value that does not match the current one counts as not
                // accepted.
                Sandbox.Write(Path.Combine(GamePaths.AppData(), "terms-accepted.txt"), "2020-01-01");
                Assert.False(LauncherInfo.TermsAccepted());
            }
        }

        [Fact]
        public void SaveServerAddsItWithTheAddressHiddenAndRemoveDeletesIt()
        {
            using (new Sandbox())
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () =>
                    {
                        // The Sandbox sets only the official server, so the list starts with that
                        // one entry.
                        ListBox list = Ui.All<ListBox>(form).Single();
                        Assert.Equal(new[] { "Official server" }, list.Items.Cast<GameServer>().Select(s => s.Name));
                        // The editable text boxes, in layout order, are the name field and then
                        // the address field; read-only boxes are left out.
                        TextBox[] fields = Ui.All<TextBox>(form).Where(t => !t.ReadOnly).ToArray();
                        fields[0].Text = "Anna's house";
                        fields[1].Text = "203.0.113.10:3780";
                        Ui.Find<Button>(form, "Save server").PerformClick();
                        GameServer added = (GameServer)list.SelectedItem;
                        Assert.Equal("Anna's house", added.Name);
                        // DisplayUrl hides the host with bullets but keeps the scheme, which
                        // Normalize added, and the port.
                        Assert.Equal("http://••••••:3780", added.DisplayUrl());
                        Assert.Equal(2, list.Items.Count);
                        // Remove acts on the selected entry, which Save server set to the new one;
                        // LoadServers reads the stored list back, showing the removal was written.
                        Ui.Find<Button>(form, "Remove").PerformClick();
                        Assert.Equal(new[] { "Official server" }, GamePaths.LoadServers().Select(s => s.Name));
                    });
                });
        }

        [Fact]
        public void AddServerRefusesNoNameAndNoAddressAndRenamesAKnownAddress()
        {
            using (new Sandbox())
            {
                // A blank name, a string that is not an address and a non-HTTP scheme each throw.
                Assert.Throws<ArgumentException>(() => GamePaths.AddServer("  ", "203.0.113.10:3780"));
                Assert.Throws<ArgumentException>(() => GamePaths.AddServer("Anna", "not an address"));
                Assert.Throws<ArgumentException>(() => GamePaths.AddServer("Anna", "ftp://203.0.113.10"));
                GamePaths.AddServer("Anna", "203.0.113.10:3780/");
                // Both spellings normalize to the same URL: the trailing slash goes and the scheme
                // is lowercased. The second call therefore renames the entry instead of adding
                // one.
                GamePaths.AddServer("Anna's new house", "HTTP://203.0.113.10:3780");
                // servers.txt keeps one name|url line per server, with the official one from the
                // Sandbox first.
                Assert.Equal(new[] { "Official server|http://127.0.0.2:9", "Anna's new house|http://203.0.113.10:3780" },
                    File.ReadAllLines(Path.Combine(GamePaths.AppData(), "servers.txt")));
                Assert.Equal("Anna's new house", GamePaths.LoadServers()[1].Name);
            }
        }

        [Fact]
        public void AddressesAreNormalizedAndLocalOnesKnown()
        {
            Assert.Equal("http://203.0.113.10:3780", GamePaths.Normalize(" 203.0.113.10:3780/ "));
            Assert.Equal("https://play.example", GamePaths.Normalize("https://play.example"));
            Assert.Equal("local", GamePaths.Normalize("local"));
            Assert.True(GamePaths.IsLocal("local"));
            Assert.True(GamePaths.IsLocal("localhost:3780"));
            Assert.True(GamePaths.IsLocal("http://127.0.0.1:3780"));
            Assert.False(GamePaths.IsLocal("203.0.113.10:3780"));
            Assert.True(GamePaths.LooksLikeAddress("play.example"));
            // A space inside the address makes it not look like one, and so does an empty string.
            Assert.False(GamePaths.LooksLikeAddress("203.0.113.10 :3780"));
            Assert.False(GamePaths.LooksLikeAddress(""));
            // Without a port only the scheme and the bullets remain, and the local server shows as
            // This PC.
            Assert.Equal("https://••••••", new GameServer { Url = "https://play.example/" }.DisplayUrl());
            Assert.Equal("This PC", new GameServer { Url = "local" }.DisplayUrl());
        }

        [Fact]
        public void RepairInTheInstalledCopyWritesBothShortcutsToTheInstalledLauncher()
        {
            using (Sandbox box = new Sandbox())
            {
                string dir = GamePaths.InstallDir();
                // Drive runs the launcher from the install folder, so it acts as the installed
                // copy and Repair points the Desktop link at the launcher there.
                Assert.Contains("Repaired: launcher and shortcuts are up to date.", Drive(box, dir, "Repair"));
                string exe = Path.Combine(dir, "WTZ Launcher.exe");
                Assert.Equal(exe, LinkTarget(Link(Sandbox.Desktop)));
                // Under Mono the Start menu folder is relative to the working folder, here the install folder.
                Assert.Equal(exe, LinkTarget(Link(Path.Combine(dir, "Programs", "Who Turned Zombie"))));
            }
        }

        [Fact]
        public void InstallSelfCopiesTheRunningLauncherIntoTheInstallFolder()
        {
            using (new Sandbox())
            {
                // InstallSelf returns the path it wrote, and the copy must match the running
                // program byte for byte.
                string installed = GamePaths.InstallSelf();
                Assert.Equal(Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe"), installed);
                Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(installed));
            }
        }

        [Fact]
        public void ShortcutHoldsTargetWorkingFolderArgumentsAndIcon()
        {
            using (Sandbox box = new Sandbox())
            {
                // Folder a does not exist yet, so CreateShortcut has to create it.
                string lnk = Path.Combine(box.Dir, "a", "Game.lnk");
                Assert.True(GamePaths.CreateShortcut(lnk, "/games/WTZ Launcher.exe", "--setup", "/games", "/games/wtz.ico"));
                Assert.Equal("/games/WTZ Launcher.exe", LinkTarget(lnk));
                byte[] b = File.ReadAllBytes(lnk);
                // The link flags at offset 20 must be HasLinkInfo, HasWorkingDir, HasArguments,
                // HasIconLocation and IsUnicode, with no target ID list, name or relative path.
                Assert.Equal(0x2 | 0x10 | 0x20 | 0x40 | 0x80, BitConverter.ToInt32(b, 20));
                // LinkInfo starts at 0x4C and its first field is its own size, so this lands on
                // the string data that follows it.
                int at = 0x4C + BitConverter.ToInt32(b, 0x4C);
                foreach (string s in new[] { "/games", "--setup", "/games/wtz.ico" })
                {
                    // Each string is a two-byte character count followed by that many UTF-16
                    // characters, in the order working folder, arguments, icon.
                    Assert.Equal(s, Encoding.Unicode.GetString(b, at + 2, BitConverter.ToUInt16(b, at) * 2));
                    at += 2 + s.Length * 2;
                }
                // Exactly four bytes, the terminal block, follow the three strings.
                Assert.Equal(at + 4, b.Length);
                // This link's folder would lie inside a file, so it cannot be created and
                // CreateShortcut reports false instead of throwing.
                Assert.False(GamePaths.CreateShortcut(Path.Combine(lnk, "x.lnk"), "/games/a.exe", "", "", ""));
            }
        }

        [Fact]
        public void MusicButtonStopsTheThemeAndTheChoiceIsKept()
        {
            using (new Sandbox())
            {
                // Removing the Sandbox's off choice makes the launcher start with the theme on, so
                // the button reads Music: On.
                File.Delete(Sandbox.MusicFile);
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () => Ui.Find<Button>(form, "Music: On").PerformClick());
                });
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    // A second window reads the stored choice, so exactly one button must read
                    // Music: Off.
                    Ui.Show(form, () => Assert.Single(Ui.All<Button>(form), b => b.Text == "Music: Off"));
                });
            }
        }

        [Fact]
        public void SettingsAreKeptAndPassedOnToTheGame()
        {
            using (new Sandbox())
            {
                string opened = Sandbox.InstallClient();
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () =>
                    {
                        // The Settings button opens the dialog modally and returns only after
                        // Done, so the handler is registered first and runs on the dialog's
                        // thread.
                        Ui.When<SettingsForm>(f =>
                        {
                            Ui.Find<CheckBox>(f, "Close the launcher when the game starts").Checked = true;
                            Ui.Find<CheckBox>(f, "Start the game in fullscreen").Checked = false;
                            Ui.Find<CheckBox>(f, "Desktop shortcut").Checked = true;
                            Ui.Find<Button>(f, "Done").PerformClick();
                        });
                        Ui.Find<Button>(form, "Settings").PerformClick();
                        // The desktop link must already exist by the time the Settings click
                        // returns.
                        Assert.True(File.Exists(Link(Sandbox.Desktop)));
                        // With close-on-play checked, PLAY closes the launcher itself, so Show
                        // waits up to 10 seconds for that instead of closing the window.
                        Ui.Find<Button>(form, "PLAY").PerformClick();
                    }, 10000);
                });
                Assert.True(LauncherInfo.GetOption("close-on-play", false));
                Assert.Equal("http://127.0.0.2:9/?app=1 --profile " + Path.Combine(GamePaths.AppData(), "client-profile"), File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void AboutShowsVersionAndBuild()
        {
            using (new Sandbox())
            {
                string shown = null;
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () =>
                    {
                        // The labels are read before Close is clicked; the handler is registered
                        // before the About click, which blocks until the dialog closes.
                        Ui.When<AboutForm>(f => { shown = string.Join("\n", Ui.All<Label>(f).Select(l => l.Text)); Ui.Find<Button>(f, "Close").PerformClick(); });
                        Ui.Find<Button>(form, "About").PerformClick();
                    });
                });
                Assert.Contains("v1.0", shown);
                Assert.Contains("Build 1", shown);
            }
        }

        [Fact]
        public void WindowSizeComesBackOnTheNextStart()
        {
            using (new Sandbox())
            {
                Size size = Size.Empty;
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    // The size is set 40 by 30 beyond the minimum so the minimum cannot clamp it;
                    // the closure carries it to the second start.
                    Ui.Show(form, () => { form.Size = size = form.MinimumSize + new Size(40, 30); });
                });
                Ui.Sta(() =>
                {
                    LauncherForm form = new LauncherForm();
                    Ui.Show(form, () => Assert.Equal(size, form.Size));
                });
            }
        }

        [Fact]
        public void SetupWizardInstallsThenSavesAServer()
        {
            using (new Sandbox())
            {
                // With the terms already accepted, --setup goes straight to the wizard.
                LauncherInfo.AcceptTerms();
                string exe = Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe");
                string status = null, selected = null;
                Ui.When<SetupWizard>(w =>
                {
                    Button play = Ui.Find<Button>(w, "PLAY");
                    // The wizard's PLAY is awaited for up to 10 seconds; by then the installed
                    // launcher must exist, as checked below.
                    Assert.True(Ui.Until(() => play.Enabled, 10000));
                    TextBox[] fields = Ui.All<TextBox>(w).ToArray();
                    fields[0].Text = "Anna's house";
                    fields[1].Text = "203.0.113.10:3780";
                    Ui.Find<Button>(w, "SAVE SERVER").PerformClick();
                    // The wizard's last label is its status line.
                    status = Ui.All<Label>(w).Last().Text;
                    // PLAY takes a typed address without SAVE; with no installed copy to start, the launcher opens here.
                    Assert.True(File.Exists(exe));
                    File.Delete(exe);
                    fields[0].Text = "Ben's house";
                    fields[1].Text = "198.51.100.7:3780";
                    play.PerformClick();
                });
                // This handler catches the launcher that Main opens after the wizard's PLAY and
                // reads which server it has selected.
                Ui.When<LauncherForm>(l => { selected = ((GameServer)Ui.All<ListBox>(l).Single().SelectedItem).Name; l.Close(); });
                Ui.Sta(() => Program.Main(new[] { "--setup" }));
                Assert.Equal("Saved Anna's house → http://••••••:3780. PLAY uses this server.", status);
                Assert.Equal("Ben's house", selected);
                Assert.Equal(exe, LinkTarget(Link(Sandbox.Desktop)));
                Assert.Equal(exe, LinkTarget(Sandbox.StartMenuLink));
                // Skip(1) passes over the official server; both typed addresses were stored, in
                // the order they were entered.
                Assert.Equal(new[] { "http://203.0.113.10:3780", "http://198.51.100.7:3780" }, GamePaths.LoadServers().Skip(1).Select(s => s.Url));
            }
        }
    }
}
