/*
 * Entry point that lets one launcher run at a time through a named mutex, and lets a freshly
 * self-updated copy wait up to 15 seconds for the old one to exit. It then installs error
 * reporting and TLS 1.2, removes leftovers of the previous version, and runs the main window on
 * the STA thread. The mutex stays held until the window closes and the using block ends.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using VelnoLin.Update;

namespace VelnoLin
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Matched case-insensitively, so --After-Update also counts.
            bool afterUpdate = args.Contains("--after-update", StringComparer.OrdinalIgnoreCase);

            // Second instance bows out, except when the first one is the old launcher
            // exiting after a self-update - that case waits for it to finish.
            using (var mutex = new Mutex(true, "Local\\ObdeviaOnline.Launcher", out bool firstInstance))
            {
                if (!firstInstance && (!afterUpdate || !WaitForPreviousInstance(mutex)))
                    return;

                // The OR keeps whatever protocols are already enabled and only adds TLS 1.2 for
                // the HTTPS requests.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                Application.ThreadException += (s, e) => ReportFatal(e.Exception);
                // ExceptionObject need not be an Exception, in which case ReportFatal receives
                // null.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => ReportFatal(e.ExceptionObject as Exception);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Logger.Info("Launcher " + Application.ProductVersion + " started" + (afterUpdate ? " (after self-update)" : string.Empty));
                SelfUpdater.CleanupPreviousVersion();
                Application.Run(new MainForm());
            }
        }

        /// <summary>
        /// Waits for the other launcher instance to terminate cleanly, instead of bowing out
        /// immediately: after a self-update the old process may still be exiting when the new
        /// one starts. Succeeds once that instance has finished its shutdown.
        /// </summary>
        private static bool WaitForPreviousInstance(Mutex mutex)
        {
            try
            {
                // Returns false after 15 seconds without ownership, which makes Main return.
                return mutex.WaitOne(TimeSpan.FromSeconds(15));
            }
            catch (AbandonedMutexException)
            {
                // The other instance was killed without releasing the mutex: ownership was transferred.
                return true;
            }
        }

        /// <summary>
        /// Logs first, then shows a modal error dialog naming the data directory.
        /// </summary>
        private static void ReportFatal(Exception ex)
        {
            Logger.Error("Unhandled exception", ex);
            MessageBox.Show(
                "Ocorreu um erro inesperado no launcher. Detalhes foram salvos em:\n" + LauncherConfig.DataDirectory,
                "Obdevia Online", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
