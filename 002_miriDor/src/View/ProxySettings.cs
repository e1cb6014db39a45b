/*
 * Collects a proxy address, user name and password, which the read-only properties return
 * untrimmed and unchecked. OK, by click or by Enter as the accept button, sets DialogResult.OK
 * before closing. The caller can then tell a confirmed dialog from one closed by the window's
 * close box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace miriDor.View
{
    /// <summary>
    /// Asks for the proxy address and optional credentials; the caller reads the values after
    /// ShowDialog.
    /// </summary>
    internal class ProxySettings : Form
    {
        private Label labelAddress;
        private Label labelUsername;
        private Label labelPassword;
        private TextBox textAddress;
        private TextBox textUsername;
        private TextBox textPassword;
        private Button okButton;

        public string Address { get { return textAddress.Text; } }
        public string Username { get { return textUsername.Text; } }
        public string Password { get { return textPassword.Text; } }

        public ProxySettings()
        {
            InitializeComponent();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Without this, ShowDialog would report Cancel even after OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            this.labelAddress = new Label();
            this.labelUsername = new Label();
            this.labelPassword = new Label();
            this.textAddress = new TextBox();
            this.textUsername = new TextBox();
            this.textPassword = new TextBox();
            this.okButton = new Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.labelAddress.AutoSize = true;
            this.labelAddress.Location = new Point(12, 15);
            this.labelAddress.Text = "Proxy address (http://host:port)";
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new Point(12, 63);
            this.labelUsername.Text = "Username (optional)";
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new Point(12, 111);
            this.labelPassword.Text = "Password";
            // 
            // text boxes
            // 
            this.textAddress.Location = new Point(15, 33);
            this.textAddress.Size = new Size(300, 20);
            this.textAddress.TabIndex = 0;
            this.textUsername.Location = new Point(15, 81);
            this.textUsername.Size = new Size(300, 20);
            this.textUsername.TabIndex = 1;
            this.textPassword.Location = new Point(15, 129);
            this.textPassword.Size = new Size(300, 20);
            this.textPassword.TabIndex = 2;
            this.textPassword.UseSystemPasswordChar = true;
            // 
            // okButton
            // 
            this.okButton.Location = new Point(240, 163);
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.Click += new EventHandler(this.okButton_Click);
            // 
            // ProxySettings
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new Size(330, 198);
            this.Controls.Add(this.labelAddress);
            this.Controls.Add(this.labelUsername);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textAddress);
            this.Controls.Add(this.textUsername);
            this.Controls.Add(this.textPassword);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "ProxySettings";
            this.Text = "Proxy settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
