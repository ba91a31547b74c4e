using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using WhoTurnedZombie;

namespace WtzSetup
{
    // Puts the launcher that this setup carries in place, through the launcher's own
    // code for the install folder, the icon and the shortcuts.
    public static class Installer
    {
        private const string Payload = "WTZ Launcher.exe";
        private const string AppsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WhoTurnedZombie";

        public static string InstallDir()
        {
            return GamePaths.InstallDir();
        }

        private static Stream OpenPayload()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(Payload);
        }

        public static bool HasPayload()
        {
            using (Stream s = OpenPayload()) return s != null;
        }

        public static bool AlreadyInstalled()
        {
            return File.Exists(Path.Combine(InstallDir(), Payload));
        }

        // Null when done, else the line the setup shows. PROGRESS runs from 0 to 1000.
        // The launcher's data folder (account, wallet, settings) is not touched.
        public static string Install(bool desktop, Action<int, string> progress)
        {
            string dir = InstallDir(), exe = Path.Combine(dir, Payload);
            try
            {
                progress(50, "Copying WTZ Launcher…");
                Directory.CreateDirectory(dir);
                using (Stream s = OpenPayload())
                using (FileStream f = File.Create(exe))
                    s.CopyTo(f);
                progress(450, "Adding shortcuts…");
                string icon = GamePaths.EnsureIcon();
                if (!LauncherInfo.SetStartMenuShortcut(true, dir)) return "Could not add the Start menu shortcut.";
                if (desktop && !LauncherInfo.SetDesktopShortcut(true, dir)) return "Could not add the Desktop shortcut.";
                progress(800, "Adding Who Turned Zombie? to Windows Settings > Apps…");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AppsKey))
                {
                    k.SetValue("DisplayName", "Who Turned Zombie?");
                    k.SetValue("DisplayIcon", icon);
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("Publisher", "Brightfield Studio");
                    k.SetValue("DisplayVersion", "1.0");
                    k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                }
                progress(1000, "Installed!");
                return null;
            }
            catch (Exception ex)
            {
                return "Install failed: " + ex.Message;
            }
        }
    }
}
