/*
 * Starts the cleanup form only when the process holds administrator rights; otherwise it
 * relaunches its own executable through the elevation prompt and exits.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;

namespace CleanupIDS
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // This process always returns here, whether the elevated relaunch started or not.
            if (!IsRunAsAdmin())
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = Application.ExecutablePath;
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    Process.Start(psi);
                }
                catch
                {
                    // Reached when Process.Start throws, as when the user declines the elevation
                    // prompt.
                    MessageBox.Show("This tool requires Administrator privileges to run. Restart the program as Administrator.",
                                    "Administrator required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// True only for a token in the built-in Administrators role; any failure counts as not
        /// elevated.
        /// </summary>
        private static bool IsRunAsAdmin()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}
