using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WhoTurnedZombie;

namespace WtzTests
{
    // The launcher's root is the folder of the running program. To try the window as a host copy or
    // an installed copy, a test copies this program beside "WTZ Launcher.exe" into such a folder and
    // runs it:  WtzTests.exe "<button>" <report file>. It opens the launcher window, clicks the
    // button, waits for the status line to change and any wait to end, then writes every label and button text and
    // the clipboard to the report file.
    static class Driver
    {
        [STAThread]
        static void Main(string[] args)
        {
            LauncherForm form = new LauncherForm();
            form.Shown += delegate
            {
                form.BeginInvoke((MethodInvoker)delegate
                {
                    Label status = Ui.Status(form);
                    string before = status.Text;
                    Ui.Find<Button>(form, args[0]).PerformClick();
                    Ui.Until(() => status.Text != before && !form.UseWaitCursor, 20000);
                    string[] texts = Ui.All<Control>(form).Where(c => c is Label || c is Button).Select(c => c.Text).ToArray();
                    File.WriteAllLines(args[1], texts.Concat(new[] { "clipboard=" + Clipboard.GetText() }).ToArray());
                    form.Close();
                });
            };
            Application.Run(form);
        }
    }
}
