using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Media;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
internal static class PublicLauncher
{
    [STAThread]
    private static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using(Mutex singleLauncher = new Mutex(false, "Local\\ZenveBex.PublicLauncher"))
        {
            bool locked;
            // A zero timeout checks without waiting; an abandoned mutex still grants ownership, so
            // a crashed earlier launcher does not block startup.
            try { locked = singleLauncher.WaitOne(0); }
            catch(AbandonedMutexException) { locked = true; }
            if(!locked)
            {
                MessageBox.Show("ZenveBex Launcher is already running.", "ZenveBex Launcher");
                return;
            }
            try
            {
                using(PublicLauncherWindow window = new PublicLauncherWindow())
                {
                    // With exactly two arguments, "--preview" and a path, the window is saved
                    // instead of shown.
                    if(args.Length == 2 && args[0] == "--preview") window.SavePreview(args[1]);
                    else Application.Run(window);
                }
            }
            finally { singleLauncher.ReleaseMutex(); }
        }
    }
}
