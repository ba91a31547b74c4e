using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using WhoTurnedZombie;
using Xunit;

// Windows Forms, the data folder and the working folder are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WtzTests
{
    // A fresh LocalApplicationData (XDG_DATA_HOME under Mono) and working folder for one test.
    // HOME, and with it the Desktop and the registry, is the test run's own (wtz.runsettings).
    sealed class Sandbox : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wtz-" + Guid.NewGuid().ToString("N"));
        readonly string oldCwd = Environment.CurrentDirectory;

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "cwd"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.CurrentDirectory = Path.Combine(Dir, "cwd");
            if (Directory.Exists(Desktop)) Directory.Delete(Desktop, true);
            // A quiet start: the install offer was already made, the theme is off (without a sound card
            // Mono's player spins a core until stopped) and the official server is a closed port.
            Write(Path.Combine(GamePaths.AppData(), "install-asked.txt"), "asked");
            Write(MusicFile, "off");
            LauncherInfo.SetText("official", "http://127.0.0.2:9");
        }

        public string Data { get { return Path.Combine(Dir, "data"); } }
        public static string MusicFile { get { return Path.Combine(GamePaths.AppData(), "launcher-music.txt"); } }
        public static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string StartMenuLink { get { return Path.Combine(LauncherInfo.MenuDir(), "WTZ Launcher.lnk"); } }

        public static string Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        // The client stand-in, put where the launcher looks for the WTZ Client.
        public static string InstallClient()
        {
            string client = Path.Combine(GamePaths.InstallDir(), "client", "Who Turned Zombie.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(client));
            File.Copy(Stubs.File("Who Turned Zombie.exe"), client);
            return Path.Combine(Path.GetDirectoryName(client), "opened.txt");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldCwd;
            // In this process the launcher's root is the test host's folder, where PLAY keeps the active server.
            try { File.Delete(Path.Combine(GamePaths.Root(), "active-server.txt")); } catch { }
            try { if (Directory.Exists(Desktop)) Directory.Delete(Desktop, true); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    // The stand-ins in stubs/, and the programs the tests start, each stopped when done.
    static class Stubs
    {
        public static string File(string name)
        {
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (System.IO.File.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
            throw new FileNotFoundException(name);
        }

        // The game server stand-in in FOLDER on HOST:PORT, ready once its health answers.
        public static Process Server(string folder, string host, int port)
        {
            System.IO.File.Copy(File("server.js"), Path.Combine(folder, "server.js"), true);
            ProcessStartInfo psi = new ProcessStartInfo("node", "server.js") { UseShellExecute = false, WorkingDirectory = folder };
            psi.EnvironmentVariables["WTZ_HOST"] = host;
            psi.EnvironmentVariables["WTZ_PORT"] = port.ToString();
            Process p = Process.Start(psi);
            bool up = Ui.Until(() => LauncherInfo.Fetch("http://" + host + ":" + port + "/health", 500) != null, 10000);
            if (!up) Stop(p);
            Assert.True(up, "server stand-in did not start");
            Assert.False(p.HasExited, "another server holds " + host + ":" + port);
            return p;
        }

        public static void Stop(Process p)
        {
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
            p.Dispose();
        }

        // Game servers that a launcher started for this test: they carry its data folder in their environment.
        public static void StopServersFor(Sandbox box)
        {
            foreach (Process p in Process.GetProcessesByName("node"))
            {
                try
                {
                    if (System.IO.File.ReadAllText("/proc/" + p.Id + "/environ").Contains("XDG_DATA_HOME=" + box.Data + "\0")) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
        }

        // Runs a program of the product under Mono, in the test's data folder and with cmd.exe on PATH, bounded.
        public static bool Mono(string exe, string args, int seconds)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            psi.EnvironmentVariables["PATH"] = Path.GetDirectoryName(File("cmd.exe")) + ":" + psi.EnvironmentVariables["PATH"];
            using (Process p = Process.Start(psi))
            {
                if (p.WaitForExit(seconds * 1000)) return true;
                Stop(p);
                return false;
            }
        }
    }

    static class Ui
    {
        static readonly List<Exception> failures = new List<Exception>();

        // Runs BODY on a thread of its own in the single-threaded apartment Windows Forms needs.
        public static void Sta(Action body)
        {
            failures.Clear();
            Thread t = new Thread(() => { try { body(); } catch (Exception e) { lock (failures) failures.Add(e); } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(TimeSpan.FromSeconds(90)), "a window stayed open");
            lock (failures) if (failures.Count > 0) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        }

        // Shows FORM, runs STEP once it is on screen, then closes it; or, given CLOSESWITHIN, leaves it that many
        // milliseconds to close itself. That wait is in the outer loop, not in Until: Mono's DoEvents eats the quit
        // that a main form posts when it closes inside it, and Application.Run would never return.
        public static void Show(Form form, Action step, int closesWithin = 0)
        {
            form.Shown += delegate
            {
                form.BeginInvoke((MethodInvoker)delegate
                {
                    try { step(); }
                    catch (Exception e) { lock (failures) failures.Add(e); closesWithin = 0; }
                    if (closesWithin == 0) { if (!form.IsDisposed) form.Close(); return; }
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = closesWithin };
                    t.Tick += delegate { t.Stop(); lock (failures) failures.Add(new Exception("the window did not close itself")); form.Close(); };
                    t.Start();
                });
            };
            Application.Run(form);
        }

        // Once a window of type T (titled TITLE, if given) is open, such as a dialog a click opens, runs ACT on its thread.
        public static void When<T>(Action<T> act, string title = null) where T : Form
        {
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(100);
                    T f = null;
                    try { f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (title == null || x.Text == title)); } catch { }
                    if (f == null) continue;
                    f.BeginInvoke((MethodInvoker)delegate
                    {
                        try { act(f); }
                        catch (Exception e) { lock (failures) failures.Add(e); f.Close(); }
                    });
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        // Waits for COND while the window's messages keep flowing.
        public static bool Until(Func<bool> cond, int ms)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!cond())
            {
                if (w.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(25);
            }
            return true;
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All<T>(root).First(c => c.Text == text);
        }

        // The launcher's status line, found by its starting text.
        public static Label Status(Form form)
        {
            return All<Label>(form).First(l => l.Text.StartsWith("©"));
        }
    }
}
