/*
 * Lets the user type an https address, connects to its host and port, performs a TLS client
 * handshake and saves the certificate the server presented as a .cer file chosen in a save dialog.
 * The click handler drives the whole flow: it parses the address, fetches the bytes, asks where to
 * save them and closes the form only after a write. Any exception along the way is logged and
 * shown in a message box, and the form stays open for another try.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using miriDor.Utilities.Logging;

namespace miriDor.View
{
    /// <summary>
    /// Fetches the TLS certificate a server presents for an https address and saves it as a .cer
    /// file, so it can be looked at or installed.
    /// </summary>
    internal class DownloadCertForm : Form
    {
        private Label labelUrl;
        private TextBox textUrl;
        private Button downloadButton;

        public DownloadCertForm()
        {
            InitializeComponent();
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            try
            {
                Uri uri = new Uri(textUrl.Text.Trim());
                byte[] certificate = FetchCertificate(uri);

                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Filter = "Certificate (*.cer)|*.cer";
                saveDialog.FileName = uri.Host + ".cer";
                if (saveDialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllBytes(saveDialog.FileName, certificate);
                    // Cancelling the dialog skips this, so the form stays open.
                    Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Certificate download failed", ex, LogLevel.enduser, Severity.warning);
                MessageBox.Show(this, "The certificate could not be downloaded: " + ex.Message, "Download certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The certificate is taken whether or not it is trusted; that is what it is downloaded for.
        /// Its bytes are copied in the callback: the object handed to it is unusable afterwards.
        /// </summary>
        private static byte[] FetchCertificate(Uri uri)
        {
            byte[] serverCertificate = null;
            using (TcpClient client = new TcpClient(uri.Host, uri.Port))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (s, cert, chain, errors) =>
            {
                serverCertificate = cert.Export(X509ContentType.Cert);
                return true;
            }))
            {
                // The handshake runs the validation callback, which fills serverCertificate before
                // this call returns.
                ssl.AuthenticateAsClient(uri.Host);
            }
            return serverCertificate;
        }

        private void InitializeComponent()
        {
            this.labelUrl = new Label();
            this.textUrl = new TextBox();
            this.downloadButton = new Button();
            this.SuspendLayout();
            // 
            // labelUrl
            // 
            this.labelUrl.AutoSize = true;
            this.labelUrl.Location = new Point(12, 15);
            this.labelUrl.Text = "Address (https://...)";
            // 
            // textUrl
            // 
            this.textUrl.Location = new Point(15, 33);
            this.textUrl.Size = new Size(330, 20);
            this.textUrl.TabIndex = 0;
            this.textUrl.Text = "https://";
            // 
            // downloadButton
            // 
            this.downloadButton.Location = new Point(245, 64);
            this.downloadButton.Size = new Size(100, 23);
            this.downloadButton.TabIndex = 1;
            this.downloadButton.Text = "Download";
            this.downloadButton.Click += new EventHandler(this.downloadButton_Click);
            // 
            // DownloadCertForm
            // 
            this.AcceptButton = this.downloadButton;
            this.ClientSize = new Size(360, 100);
            this.Controls.Add(this.labelUrl);
            this.Controls.Add(this.textUrl);
            this.Controls.Add(this.downloadButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "DownloadCertForm";
            this.Text = "Download certificate";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
