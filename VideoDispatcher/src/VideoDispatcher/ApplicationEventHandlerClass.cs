using System;
using System.Diagnostics;

namespace VideoDispatcher
{
    /// <summary>
    /// Handles the application exit event.
    /// </summary>
    class ApplicationEventHandlerClass
    {

        /// <summary>
        /// Handler for application exit
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Args</param>
        public void OnApplicationExit(object sender, EventArgs e)
        {
            try
            {                
                //Make sure all supervisor processes are closed
                // Every process with this name is killed, including ones this application did not
                // start.
                Process[] procs = Process.GetProcessesByName("SUPERVISIOR");
                for (int i = 0; i < procs.Length; i++)
                {
                    Process proc = procs[i];
                    try { proc.Kill(); }
                    catch (InvalidOperationException) { }  // it has ended since it was listed
                    catch (System.ComponentModel.Win32Exception) { }  // it can't be ended from here
                }
            }
            catch (NotSupportedException)//not supported on host service
            { }
        }
    }
}
