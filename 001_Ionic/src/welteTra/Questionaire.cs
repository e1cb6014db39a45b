/*
 * Shows a fixed dialog asking why velveto is uninstalled, with four reasons and a free comment.
 * Send builds a form post of hostName, action "uninstall", the chosen reason's label text and the
 * comment, and hands it to LifecycleMethods.SendPostData. If that throws, it shows a warning, and
 * the dialog closes either way. Skip, or Escape through CancelButton, just closes.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;
using galvaVo;

namespace welteTra
{
    /// <summary>
    /// The uninstall questionnaire: asks why velveto is uninstalled and posts the answers like the
    /// installer's notification (hostName, action, then the answers).
    /// </summary>
    internal class Questionaire : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label questionLabel;
        private RadioButton reasonNotUseful;
        private RadioButton reasonSlow;
        private RadioButton reasonErrors;
        private RadioButton reasonOther;
        private Label commentLabel;
        private TextBox commentBox;
        private Button sendButton;
        private Button skipButton;

        public Questionaire()
        {
            InitializeComponent();
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            // Stays empty when no radio button is checked. The reason sent is the visible label
            // text, such as "It slowed down Outlook", not the control name.
            string reason = "";
            foreach (RadioButton button in new[] { reasonNotUseful, reasonSlow, reasonErrors, reasonOther })
            {
                if (button.Checked)
                    reason = button.Text;
            }

            NameValueCollection post = new NameValueCollection();
            post.Add("hostName", Environment.MachineName);
            post.Add("action", "uninstall");
            post.Add("reason", reason);
            post.Add("comment", commentBox.Text);
            try
            {
                LifecycleMethods.SendPostData(post);
            }
            catch (Exception ex)
            {
                // A failure only shows the exception message; nothing is retried.
                MessageBox.Show("Your answers could not be sent: " + ex.Message, "velveto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Runs after the try/catch, so the dialog closes whether or not the answers were sent.
            Close();
        }

        private void skipButton_Click(object sender, EventArgs e)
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
            this.questionLabel = new Label();
            this.reasonNotUseful = new RadioButton();
            this.reasonSlow = new RadioButton();
            this.reasonErrors = new RadioButton();
            this.reasonOther = new RadioButton();
            this.commentLabel = new Label();
            this.commentBox = new TextBox();
            this.sendButton = new Button();
            this.skipButton = new Button();
            this.SuspendLayout();
            // 
            // questionLabel
            // 
            this.questionLabel.Location = new System.Drawing.Point(12, 9);
            this.questionLabel.Name = "questionLabel";
            this.questionLabel.Size = new System.Drawing.Size(400, 30);
            this.questionLabel.Text = "We are sorry to see you go. Please tell us why you uninstall velveto:";
            // 
            // reasonNotUseful
            // 
            this.reasonNotUseful.AutoSize = true;
            this.reasonNotUseful.Location = new System.Drawing.Point(15, 42);
            this.reasonNotUseful.Name = "reasonNotUseful";
            this.reasonNotUseful.TabIndex = 0;
            this.reasonNotUseful.Text = "I did not find it useful";
            // 
            // reasonSlow
            // 
            this.reasonSlow.AutoSize = true;
            this.reasonSlow.Location = new System.Drawing.Point(15, 65);
            this.reasonSlow.Name = "reasonSlow";
            this.reasonSlow.TabIndex = 1;
            this.reasonSlow.Text = "It slowed down Outlook";
            // 
            // reasonErrors
            // 
            this.reasonErrors.AutoSize = true;
            this.reasonErrors.Location = new System.Drawing.Point(15, 88);
            this.reasonErrors.Name = "reasonErrors";
            this.reasonErrors.TabIndex = 2;
            this.reasonErrors.Text = "It did not work as expected";
            // 
            // reasonOther
            // 
            this.reasonOther.AutoSize = true;
            this.reasonOther.Location = new System.Drawing.Point(15, 111);
            this.reasonOther.Name = "reasonOther";
            this.reasonOther.TabIndex = 3;
            this.reasonOther.Text = "Other reason";
            // 
            // commentLabel
            // 
            this.commentLabel.AutoSize = true;
            this.commentLabel.Location = new System.Drawing.Point(12, 140);
            this.commentLabel.Name = "commentLabel";
            this.commentLabel.Text = "Anything else you would like to tell us?";
            // 
            // commentBox
            // 
            this.commentBox.Location = new System.Drawing.Point(15, 158);
            this.commentBox.Multiline = true;
            this.commentBox.Name = "commentBox";
            this.commentBox.ScrollBars = ScrollBars.Vertical;
            this.commentBox.Size = new System.Drawing.Size(397, 70);
            this.commentBox.TabIndex = 4;
            // 
            // sendButton
            // 
            this.sendButton.Location = new System.Drawing.Point(256, 238);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new System.Drawing.Size(75, 23);
            this.sendButton.TabIndex = 5;
            this.sendButton.Text = "Send";
            this.sendButton.Click += new System.EventHandler(this.sendButton_Click);
            // 
            // skipButton
            // 
            this.skipButton.Location = new System.Drawing.Point(337, 238);
            this.skipButton.Name = "skipButton";
            this.skipButton.Size = new System.Drawing.Size(75, 23);
            this.skipButton.TabIndex = 6;
            this.skipButton.Text = "Skip";
            this.skipButton.Click += new System.EventHandler(this.skipButton_Click);
            // 
            // Questionaire
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.skipButton;
            this.ClientSize = new System.Drawing.Size(424, 273);
            this.Controls.Add(this.questionLabel);
            this.Controls.Add(this.reasonNotUseful);
            this.Controls.Add(this.reasonSlow);
            this.Controls.Add(this.reasonErrors);
            this.Controls.Add(this.reasonOther);
            this.Controls.Add(this.commentLabel);
            this.Controls.Add(this.commentBox);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.skipButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Questionaire";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Uninstall velveto";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
