/*
 * Makes sure only one instance runs by killing other same-named processes when the named mutex is
 * held elsewhere or the wait on it fails. It then loads the configured language into both string
 * tables, shows the splash screen modally and runs the dashboard as the main form.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using VideoDispatcher;
using System.ServiceProcess;

namespace Supervisior
{
    static class Program
    {
        /// <summary>
        /// Created during type initialization with initiallyOwned true, so this process owns it
        /// only if no other process already holds the name.
        /// </summary>
        private static readonly Mutex DashboardCommonMutex = new Mutex(true, "DashboardCommonMutex");

        /// <summary>
        /// Kills any other running instance of this process when the common mutex is already held.
        /// </summary>
        private static void validateSingleProcess()
        {
            try
            {
                // A zero timeout returns at once: true if this process owns the mutex or it is
                // free, false if another instance holds it. Exceptions go to the catch, which
                // kills the other instances the same way.
                var wasSignaled = DashboardCommonMutex.WaitOne(TimeSpan.Zero, true);
                if (!wasSignaled)
                {
                    //at least one old Dashboard process is alive and it has to be killed.

                    var currentProcess = Process.GetCurrentProcess();
                    Process[] procs = Process.GetProcessesByName(currentProcess.ProcessName);
                
                    for (int i = 0; i < procs.Length; i++)
                    {
                        Process proc = procs[i];
                        if (proc.Id != currentProcess.Id)
                        {
                            proc.Kill();
                        }
                    }
                }
            }
            catch
            {
                var currentProcess = Process.GetCurrentProcess();
                Process[] procs = Process.GetProcessesByName(currentProcess.ProcessName);

                for (int i = 0; i < procs.Length; i++)
                {
                    Process proc = procs[i];
                    if (proc.Id != currentProcess.Id)
                    {
                        proc.Kill();
                    }
                }
            }
        }
        
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            validateSingleProcess();
            // Both calls come before any form is created, because text rendering can only be set
            // before the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            VideoDispatcher.ConfigDB configdb = new VideoDispatcher.ConfigDB(false);

            Strings.SetLanguage(configdb.Language);
            VideoDispatcher.Strings.SetLanguage(configdb.Language);

            SplashScreen f_Splash = new SplashScreen();
            // ShowDialog blocks until the splash closes, so the dashboard is created only
            // afterwards.
            f_Splash.ShowDialog();

            Dashboard f_StartUp = new Dashboard();
            Application.Run(f_StartUp);
        }
    }
}
