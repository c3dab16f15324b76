/*
 * The start of DecoyBell. It parses the command line, refuses to run without administrator
 * rights, and then either lifts the network block without opening a window (--restore) or runs
 * the main window. A restore first asks the running instance over the recovery pipe, so that
 * instance can also lift a session block it holds; when no instance answers, the block is lifted
 * here directly. The exit code is 0 on success, 1 on a failure and 2 for a bad command line.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace DecoyBell
{
    internal static class Program
    {
        /// <summary>
        /// Covers connecting to the running instance and its whole answer, as long as the server
        /// allows for one request.
        /// </summary>
        private const int RestoreRequestTimeoutMs = 4000;

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            StartupOptions options;
            try
            {
                options = StartupOptions.Parse(args);
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(ex.Message + "\r\n\r\n" + StartupOptions.Usage, "DecoyBell - Invalid Arguments",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }

            // Audit entries, the audit policy, the Security log and WFP all need an elevated
            // administrator.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    MessageBox.Show("DecoyBell must be run as an administrator (elevated).", "DecoyBell",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }

            if (options.RestoreNetwork)
            {
                NetworkRestoreResult result = RestoreNetwork();
                MessageBox.Show(result.Message,
                    result.Success ? "DecoyBell - Network Restored" : "DecoyBell - Restore Error",
                    MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                return result.Success ? 0 : 1;
            }

            Application.Run(new MainForm(options));
            return 0;
        }

        /// <summary>
        /// Asks the running instance first; when that fails, for example because no instance
        /// answers, removes the blocks here and judges the outcome as the main window does.
        /// </summary>
        internal static NetworkRestoreResult RestoreNetwork()
        {
            NetworkRestoreResult result = DecoyBellIpcClient.RequestNetworkRestore(RestoreRequestTimeoutMs);
            if (result.Success)
            {
                return result;
            }

            using (WfpFirewall wfp = new WfpFirewall())
            {
                return MainForm.ExecuteNetworkRestoreCore(wfp);
            }
        }
    }
}
