/*
 * The entry point chooses among three modes from the command line. It can apply a launcher update
 * through LauncherUpdater, or save a preview of the window. Otherwise it runs the launcher window
 * once per user session, guarded by a named mutex.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PublicLauncher
{
    [STAThread]
    static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 12;
        // Update mode returns before any visual-style setup and uses LauncherUpdater.Apply's
        // result as the process exit code.
        if (args.Length != 0 && args[0] == "--apply-launcher-update")
        {
            Environment.ExitCode = LauncherUpdater.Apply(Application.ExecutablePath, args);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length >= 2 && args[0] == "--preview")
        {
            using (var preview = new PublicLauncherWindow(null, null, false))
            {
                // args[1] is passed on, and install mode is chosen only when a third argument is
                // exactly "install".
                preview.SavePreview(args[1], args.Length == 3 && args[2] == "install");
            }
            return;
        }
        using (var instance = new Mutex(false, @"Local\ZenveBex.PublicLauncher"))
        {
            bool owned;
            try { owned = instance.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                MessageBox.Show("ZenveBex Launcher is already running.", "ZenveBex Launcher");
                return;
            }

            try
            {
                using (var window = new PublicLauncherWindow(null, null, args.Contains("--launcher-update-recovery")))
                {
                    Application.Run(window);
                }
            }
            finally
            {
                instance.ReleaseMutex();
            }
        }
    }
}
