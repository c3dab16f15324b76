/*
 * Builds a topmost alert dialog for one FileAccessEvent. It shows when a monitored file was
 * opened, through which name, by which process and with which access rights. Banner colour, banner
 * text and the Restore button depend on whether a network block was attempted. The status label's
 * colour depends on whether the block was confirmed. A Restore click runs the supplied callback on
 * the UI thread and shows its NetworkRestoreResult, while MarkNetworkRestoredExternally lets any
 * thread move the dialog into the same restored state when the network is lifted elsewhere.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DecoyBell
{
    internal sealed class AlertForm : Form
    {
        /// <summary>
        /// May be null; then the Restore button stays hidden and OnRestoreClicked returns at once.
        /// </summary>
        private readonly Func<NetworkRestoreResult> _onRestoreNetwork;
        /// <summary>
        /// Kept as fields because both restore paths rewrite the status text and button after
        /// construction.
        /// </summary>
        private readonly Label _lblStatus;
        private readonly Button _btnRestore;

        public AlertForm(FileAccessEvent accessEvent, Func<NetworkRestoreResult> onRestoreNetwork)
        {
            _onRestoreNetwork = onRestoreNetwork;

            this.Text            = "DecoyBell - Monitored File Accessed";
            this.StartPosition   = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.TopMost         = true;
            this.ShowInTaskbar   = true;
            this.AutoScaleMode   = AutoScaleMode.Font;
            this.Font            = new Font("Segoe UI", 9F);
            this.ClientSize      = new Size(560, 340);

            // NetworkBlockAttempted picks the banner colour and text and decides whether Restore
            // can appear. NetworkBlockConfirmed only colours the status label.
            bool attempted = accessEvent.NetworkBlockAttempted;

            // ---- Banner ----
            Panel pnlBanner = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = 58,
                BackColor = attempted ? Color.FromArgb(183, 28, 28)
                                      : Color.FromArgb(230, 81, 0)
            };
            pnlBanner.Padding = new Padding(14, 10, 14, 10);

            Label lblBanner = new Label
            {
                Dock      = DockStyle.Fill,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Text      = attempted
                    ? "ALERT: Monitored File Accessed — Network Isolation Triggered"
                    : "ALERT: Monitored File Accessed (Alert-Only Mode)"
            };
            pnlBanner.Controls.Add(lblBanner);

            // ---- Detail panel ----
            Panel pnlDetails = new Panel
            {
                Dock    = DockStyle.Fill,
                Padding = new Padding(14, 12, 14, 10)
            };

            _lblStatus = new Label
            {
                Dock      = DockStyle.Top,
                AutoSize  = false,
                Height    = 46,
                Font      = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = accessEvent.NetworkBlockConfirmed ? Color.FromArgb(183, 28, 28)
                                                              : Color.FromArgb(55, 71, 79),
                Text      = accessEvent.StatusMessage
            };

            TextBox txtInfo = new TextBox
            {
                Dock       = DockStyle.Fill,
                Multiline  = true,
                ReadOnly   = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor  = SystemColors.Window,
                Font       = new Font("Consolas", 9F)
            };

            // The "Accessed Via" line appears only when the matched object name differs from the
            // canonical path ignoring case; equal names yield an empty string and no line.
            string viaName = string.Equals(
                accessEvent.CanonicalFilePath, accessEvent.MatchedObjectName, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : $"Accessed Via : {accessEvent.MatchedObjectName}\r\n";

            // The process ID is printed twice, for example 4660 (0x1234).
            txtInfo.Text =
                $"Time         : {accessEvent.Timestamp:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                $"File         : {accessEvent.CanonicalFilePath}\r\n" +
                viaName +
                $"Application  : {accessEvent.ProcessName}\r\n" +
                $"Process ID   : {accessEvent.ProcessId} (0x{accessEvent.ProcessId:X})\r\n" +
                $"Access Mask  : {accessEvent.AccessRightsText}";

            pnlDetails.Controls.Add(txtInfo);
            pnlDetails.Controls.Add(_lblStatus); // Docked Top — appears above info text

            // ---- Button bar ----
            Panel pnlButtons = new Panel
            {
                Dock    = DockStyle.Bottom,
                Height  = 52,
                Padding = new Padding(14, 10, 14, 10)
            };

            // Shown only when a block was attempted and a restore callback exists; with alert-only
            // events there is nothing to lift.
            _btnRestore = new Button
            {
                Text      = "Restore Network Access",
                Width     = 185,
                Dock      = DockStyle.Left,
                Visible   = attempted && _onRestoreNetwork != null,
                BackColor = Color.FromArgb(46, 125, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnRestore.Click += OnRestoreClicked;

            Button btnClose = new Button
            {
                Text         = "Close Alert",
                Width        = 110,
                Dock         = DockStyle.Right,
                DialogResult = DialogResult.OK
            };

            pnlButtons.Controls.Add(_btnRestore);
            pnlButtons.Controls.Add(btnClose);

            // WinForms docks controls in reverse order of addition, so the Fill panel added first
            // is laid out last and takes the space left between the top banner and the bottom
            // button bar.
            Controls.Add(pnlDetails);
            Controls.Add(pnlBanner);
            Controls.Add(pnlButtons);

            // Enter and Escape both trigger Close Alert.
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }

        /// <summary>
        /// Callable from any thread, including after the dialog was closed.
        /// </summary>
        public void MarkNetworkRestoredExternally(string message)
        {
            // A dialog the user already closed is left alone instead of touching disposed
            // controls.
            if (this.IsDisposed)
            {
                return;
            }

            // Re-posts itself to the UI thread without blocking the caller; on that thread
            // InvokeRequired is false and the update below runs.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(MarkNetworkRestoredExternally), message);
                return;
            }

            _btnRestore.Enabled   = false;
            _btnRestore.Text      = "Network Restored";
            _lblStatus.ForeColor  = Color.FromArgb(46, 125, 50);
            // A null or empty message falls back to the default restored text.
            _lblStatus.Text       = string.IsNullOrEmpty(message)
                ? "WFP network block filters have been removed. Network access is restored."
                : message;
        }

        private void OnRestoreClicked(object sender, EventArgs e)
        {
            if (_onRestoreNetwork == null)
            {
                return;
            }

            try
            {
                // Runs synchronously on the UI thread, so the dialog does not respond until the
                // callback returns.
                NetworkRestoreResult result = _onRestoreNetwork();

                // A null result counts as failure and gets the generic "could not be confirmed"
                // message.
                if (result != null && result.Success)
                {
                    _btnRestore.Enabled  = false;
                    _btnRestore.Text     = "Network Restored";
                    _lblStatus.ForeColor = Color.FromArgb(46, 125, 50);
                    _lblStatus.Text      = string.IsNullOrEmpty(result.Message)
                        ? "WFP network block filters have been removed. Network access is restored."
                        : result.Message;
                }
                else
                {
                    string msg = result != null && !string.IsNullOrEmpty(result.Message)
                        ? result.Message
                        : "Network block removal could not be confirmed.";
                    // Left enabled after a failure so the administrator can retry.
                    _btnRestore.Enabled  = true;
                    _lblStatus.ForeColor = Color.FromArgb(183, 28, 28);
                    _lblStatus.Text      = "Restore failed: " + msg;
                    MessageBox.Show(
                        this,
                        "Failed to remove WFP block filters:\r\n\r\n" + msg,
                        "DecoyBell - Restore Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // An exception from the callback is shown the same way as a failed result, using
                // the exception message.
                _btnRestore.Enabled  = true;
                _lblStatus.ForeColor = Color.FromArgb(183, 28, 28);
                _lblStatus.Text      = "Restore failed: " + ex.Message;
                MessageBox.Show(
                    this,
                    "Failed to remove WFP block filters:\r\n\r\n" + ex.Message,
                    "DecoyBell - Restore Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
