using System;
using System.Windows.Forms;

namespace WhoTurnedZombie
{
    static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            // The command of the Windows Settings > Apps entry that the setup writes.
            if (Array.IndexOf(args, "--uninstall") >= 0) { LauncherInfo.Uninstall(false); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Repeats until the terms are accepted. Any answer but Yes ends the program before a
            // window opens.
            while (!LauncherInfo.TermsAccepted())
            {
                using (TermsForm terms = new TermsForm())
                {
                    if (terms.ShowDialog() != DialogResult.Yes) return;
                }
                LauncherInfo.AcceptTerms();
            }
            // --setup opens the wizard, and anything else opens the launcher.
            Application.Run(Array.IndexOf(args, "--setup") >= 0 ? (Form)new SetupWizard() : new LauncherForm());
        }
    }
}
