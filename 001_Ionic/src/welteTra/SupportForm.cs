/*
 * Lets the user pick a zip path, which defaults to velvetoSupport.zip on the desktop. Create hands
 * that path and the add-in checkbox state to SupportMethods.CreateLogArchive, then shows either
 * the full path written or the error message. Browse only rewrites the path box; Create reads the
 * box at click time, so a typed path works too. Enter triggers Create and Escape triggers Close.
 */
using System;
using System.IO;
using System.Windows.Forms;
using galvaVo;

namespace welteTra
{
    /// <summary>
    /// The support window: collects velveto's logs and data into a zip archive the user chooses,
    /// optionally with the add-in report, and tells where the archive was written.
    /// </summary>
    internal class SupportForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label introLabel;
        private Label pathLabel;
        private TextBox pathBox;
        private Button browseButton;
        private CheckBox addinCheckBox;
        private Button createButton;
        private Button closeButton;
        private Label resultLabel;

        public SupportForm()
        {
            InitializeComponent();
            pathBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "velvetoSupport.zip");
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Zip archive (*.zip)|*.zip";
                dialog.DefaultExt = "zip";
                dialog.FileName = Path.GetFileName(pathBox.Text);
                // The initial directory is set only if the folder of the current path exists;
                // otherwise the dialog picks its own start folder.
                if (Directory.Exists(Path.GetDirectoryName(pathBox.Text)))
                    dialog.InitialDirectory = Path.GetDirectoryName(pathBox.Text);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    pathBox.Text = dialog.FileName;
            }
        }

        private void createButton_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only path makes Create do nothing, with no message.
            string archiveName = pathBox.Text.Trim();
            if (archiveName.Length == 0)
                return;

            // Disabled while working because the archive call pumps messages, so a second click
            // could otherwise start another run.
            createButton.Enabled = false;
            resultLabel.Text = "Collecting data, please wait...";
            Cursor = Cursors.WaitCursor;
            try
            {
                // Runs on the UI thread; CreateLogArchive pumps messages itself while it works.
                new SupportMethods().CreateLogArchive(archiveName, addinCheckBox.Checked);
                // GetFullPath resolves a relative entry against the process's current directory,
                // so "logs.zip" is reported as that directory plus logs.zip.
                resultLabel.Text = "The support archive was written to:\r\n" + Path.GetFullPath(archiveName) + "\r\nPlease send this file to the velveto support.";
            }
            catch (Exception ex)
            {
                resultLabel.Text = "The support archive could not be written:\r\n" + ex.Message;
            }
            finally
            {
                // Restored in finally so the cursor and the button recover after both success and
                // failure.
                Cursor = Cursors.Default;
                createButton.Enabled = true;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.introLabel = new Label();
            this.pathLabel = new Label();
            this.pathBox = new TextBox();
            this.browseButton = new Button();
            this.addinCheckBox = new CheckBox();
            this.createButton = new Button();
            this.closeButton = new Button();
            this.resultLabel = new Label();
            this.SuspendLayout();
            // 
            // introLabel
            // 
            this.introLabel.Location = new System.Drawing.Point(12, 9);
            this.introLabel.Name = "introLabel";
            this.introLabel.Size = new System.Drawing.Size(460, 30);
            this.introLabel.Text = "This tool collects the log files and data of velveto into a zip archive that you can send to the velveto support.";
            // 
            // pathLabel
            // 
            this.pathLabel.AutoSize = true;
            this.pathLabel.Location = new System.Drawing.Point(12, 48);
            this.pathLabel.Name = "pathLabel";
            this.pathLabel.Text = "Save archive as:";
            // 
            // pathBox
            // 
            this.pathBox.Location = new System.Drawing.Point(12, 66);
            this.pathBox.Name = "pathBox";
            this.pathBox.Size = new System.Drawing.Size(375, 20);
            this.pathBox.TabIndex = 0;
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(397, 64);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(75, 23);
            this.browseButton.TabIndex = 1;
            this.browseButton.Text = "Browse...";
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // addinCheckBox
            // 
            this.addinCheckBox.AutoSize = true;
            this.addinCheckBox.Checked = true;
            this.addinCheckBox.Location = new System.Drawing.Point(12, 96);
            this.addinCheckBox.Name = "addinCheckBox";
            this.addinCheckBox.TabIndex = 2;
            this.addinCheckBox.Text = "Collect information about the Outlook add-ins";
            // 
            // createButton
            // 
            this.createButton.Location = new System.Drawing.Point(316, 124);
            this.createButton.Name = "createButton";
            this.createButton.Size = new System.Drawing.Size(75, 23);
            this.createButton.TabIndex = 3;
            this.createButton.Text = "Create";
            this.createButton.Click += new System.EventHandler(this.createButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.Location = new System.Drawing.Point(397, 124);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 4;
            this.closeButton.Text = "Close";
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // resultLabel
            // 
            this.resultLabel.Location = new System.Drawing.Point(12, 158);
            this.resultLabel.Name = "resultLabel";
            this.resultLabel.Size = new System.Drawing.Size(460, 60);
            // 
            // SupportForm
            // 
            this.AcceptButton = this.createButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(484, 226);
            this.Controls.Add(this.introLabel);
            this.Controls.Add(this.pathLabel);
            this.Controls.Add(this.pathBox);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.addinCheckBox);
            this.Controls.Add(this.createButton);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.resultLabel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "SupportForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "velveto support";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
