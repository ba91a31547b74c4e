/*
 * Drives the setup program's form and its Installer class end to end, then checks the results on
 * disk, in the registry and in running processes. The setup assembly comes in under an extern
 * alias so its types can be named next to the launcher's WhoTurnedZombie types. Install is the
 * shared path: it opens the form, sets the three check boxes, clicks the only button and waits for
 * "PLAY NOW" before reading the result label. Each test works inside its own Sandbox scope, and
 * form work runs in Ui.Sta callbacks, with results carried out through captured locals.
 */
extern alias setup;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using WhoTurnedZombie;
using Xunit;
using SetupForm = setup::WtzSetup.SetupForm;
using Installer = setup::WtzSetup.Installer;

namespace WtzTests
{
    public class SetupTests
    {
        /// <summary>
        /// The test reads this uninstall entry from HKEY_CURRENT_USER, so the installer is expected
        /// to register per user.
        /// </summary>
        const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WhoTurnedZombie";
        /// <summary>
        /// The launcher build placed beside the test assembly; every installed copy must match it
        /// byte for byte.
        /// </summary>
        static string Payload { get { return Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WTZ Launcher.exe"); } }

        // Shows the setup, ticks "I agree" (and the Desktop box as asked), presses the big button, waits for the end.
        static string Install(bool desktop, string label)
        {
            // Set inside the callback and read only after Ui.Sta returns.
            string line = null;
            Ui.Sta(() =>
            {
                SetupForm form = new SetupForm();
                Ui.Show(form, () =>
                {
                    // The form must have exactly one button. Its text is "INSTALL" on a fresh
                    // machine and "UPDATE" when a launcher is already installed.
                    Button install = Ui.All<Button>(form).Single();
                    Assert.Equal(label, install.Text);
                    // The button starts disabled until the terms box is ticked below.
                    Assert.False(install.Enabled);
                    Ui.Find<CheckBox>(form, "Create a Desktop shortcut").Checked = desktop;
                    // Unticked so a plain install starts no launcher process.
                    Ui.Find<CheckBox>(form, "Open WTZ Launcher when done").Checked = false;
                    Ui.Find<CheckBox>(form, "I agree to the Terms and Privacy Policy").Checked = true;
                    install.PerformClick();
                    // The button text switching to "PLAY NOW" is the only sign this helper uses
                    // that the install finished.
                    Assert.True(Ui.Until(() => install.Text == "PLAY NOW", 20000));
                    line = Ui.All<Label>(form).First(l => l.Text.StartsWith("Installed!")).Text;
                });
            });
            return line;
        }

        [Fact]
        public void InstallAfterTheTickWritesLauncherStartMenuShortcutAndAppsEntry()
        {
            using (new Sandbox())
            {
                Assert.Equal("Installed! Find WTZ Launcher on your Start menu.", Install(false, "INSTALL"));
                string exe = Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe");
                Assert.Equal(File.ReadAllBytes(Payload), File.ReadAllBytes(exe));
                Assert.True(File.Exists(Sandbox.StartMenuLink));
                Assert.False(LauncherInfo.DesktopShortcutExists());
                // The quotes keep the space in "WTZ Launcher.exe" inside one argument.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AppsKey))
                    Assert.Equal("\"" + exe + "\" --uninstall", k.GetValue("UninstallString"));
                // The launcher takes the setup's "I agree" as its own.
                Assert.True(LauncherInfo.TermsAccepted());
            }
        }

        [Fact]
        public void UpdateOverwritesTheLauncherAndKeepsThePlayersData()
        {
            using (new Sandbox())
            {
                // A fake earlier install makes the button read "UPDATE"; the same path is checked
                // afterwards for new content.
                string exe = Sandbox.Write(Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe"), "old build");
                // Player data under AppData must survive the update untouched.
                string wallet = Sandbox.Write(Path.Combine(GamePaths.AppData(), "wallet.txt"), "120 gold");
                Assert.Equal("Installed! Find WTZ Launcher on your Desktop and Start menu.", Install(true, "UPDATE"));
                Assert.Equal(File.ReadAllBytes(Payload), File.ReadAllBytes(exe));
                Assert.Equal("120 gold", File.ReadAllText(wallet));
                Assert.True(LauncherInfo.DesktopShortcutExists());
            }
        }

        [Fact]
        public void AnInstallFolderThatCannotBeMadeGivesAMessage()
        {
            using (Sandbox box = new Sandbox())
            {
                // A file named Programs stands where the install folder must be made, so folder
                // creation fails.
                Sandbox.Write(Path.Combine(box.Data, "Programs"), "a file where the folder should be");
                // The failure comes back as a message string rather than an exception.
                Assert.StartsWith("Install failed: ", Installer.Install(true, (v, text) => { }));
                Assert.True(Installer.HasPayload());
            }
        }

        [Fact]
        public void ReadThemShowsTheTermsPointer()
        {
            using (new Sandbox())
            {
                string text = null;
                Ui.Sta(() =>
                {
                    SetupForm form = new SetupForm();
                    Ui.Show(form, () =>
                    {
                        // Registered before the click below; the handler copies the dialog's only
                        // text box and closes it so the test can go on.
                        Ui.When<Form>(f => { text = Ui.All<TextBox>(f).Single().Text; f.Close(); }, "Terms and Privacy - Who Turned Zombie?");
                        LinkLabel link = Ui.Find<LinkLabel>(form, "Read them");
                        // OnLinkClicked is protected, so reflection raises the click as a real one
                        // would.
                        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    });
                });
                Assert.Equal("Read the Terms and Privacy Policy at https://play.game-site.example/terms", text);
            }
        }

        [Fact]
        public void OpenWhenDoneStartsTheInstalledLauncherAndCloses()
        {
            using (new Sandbox())
            {
                Ui.Sta(() =>
                {
                    SetupForm form = new SetupForm();
                    Ui.Show(form, () =>
                    {
                        Ui.Find<CheckBox>(form, "I agree to the Terms and Privacy Policy").Checked = true;
                        Ui.All<Button>(form).Single().PerformClick();
                    });
                    // Show's Close came while installing and was refused: the setup closed itself after starting the launcher.
                    Assert.True(form.IsDisposed);
                });
                string exe = Path.Combine(GamePaths.InstallDir(), "WTZ Launcher.exe");
                Process launcher = null;
                // Polls until some process's command line names the installed launcher.
                Assert.True(Ui.Until(() => (launcher = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(exe))) != null, 10000));
                // Stops the started launcher so it does not outlive the test.
                Stubs.Stop(launcher);
            }
        }

        static string CommandLine(Process p)
        {
            // On Linux, /proc/<id>/cmdline holds the arguments separated by NUL bytes; a process
            // that ends mid-read, or has no such file, yields "" and is skipped.
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); } catch { return ""; }
        }

        [Fact]
        public void DraggingTheWindowWorksAndEscCloses()
        {
            using (new Sandbox())
                Ui.Sta(() =>
                {
                    SetupForm form = new SetupForm();
                    Ui.Show(form, () =>
                    {
                        // A mouse-down on this label starts the drag; it must not throw.
                        Label line = Ui.All<Label>(form).First(l => l.Text.StartsWith("Somebody"));
                        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(line, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                        // Escape pressed on the form must close and dispose it.
                        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
                        Assert.True(form.IsDisposed);
                    });
                });
        }
    }
}
