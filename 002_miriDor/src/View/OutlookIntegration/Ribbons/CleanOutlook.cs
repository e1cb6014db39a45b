/*
 * Dialog for picking an app namespace and clearing its Outlook items. The constructor fills the
 * drop-down with each namespace from the facade. Clicking the button hands that namespace to the
 * application context's CleanOutlookItems on a SecureThread, locks the button and animates the
 * progress bar. When the thread reports completion, a message is shown and the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq.Expressions;
using System.Windows.Forms;
using miriDor.Controller;
using miriDor.Controller.API.Apps;
using miriDor.Model.Entities;
using miriDor.Utilities;

namespace miriDor.View.OutlookIntegration.Ribbons
{
    internal class CleanOutlook : Form
    {
        private IApplicationContext applicationContext;
        private IContainer components;
        private Label LabelApp;
        private Button SubmitButton;
        private ComboBox comboBox1;
        private ProgressBar progressBar1;
        private Label label1;

        public CleanOutlook(IApplicationContext ctx, AppFacade appFacade)
        {
            applicationContext = ctx;

            // Must come before filling the list, since comboBox1 exists only after this call.
            InitializeComponent();

            App[] apps = appFacade.GetApps();
            foreach (App a in apps)
            {
                comboBox1.Items.Add(a.appNamespace);
            }
        }

        private void SubmitButton_Click(object sender, EventArgs e)
        {
            var ns = comboBox1.SelectedItem as string;
            // With no selection, nothing starts and the button stays enabled.
            if (string.IsNullOrWhiteSpace(ns)) return;

            var thread = new SecureThread(() => applicationContext.CleanOutlookItems(ns));
            thread.OnFinish += thread_OnFinish;
            thread.Start(TaskPrio.App);

            // Disabling the button keeps a second run from being started while one is in progress.
            SubmitButton.Enabled = false;
            progressBar1.Style = ProgressBarStyle.Marquee;
        }

        void thread_OnFinish(object sender, EventArgs e)
        {
            MessageBox.Show("Processing finished!");
            // Close goes through Invoke so the form is closed on its own UI thread.
            Invoke((MethodInvoker)(Close));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.LabelApp = new Label();
            this.SubmitButton = new Button();
            this.comboBox1 = new ComboBox();
            this.progressBar1 = new ProgressBar();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // LabelApp
            // 
            this.LabelApp.AutoSize = true;
            this.LabelApp.Location = new Point(12, 57);
            this.LabelApp.Name = "LabelApp";
            this.LabelApp.Size = new Size(26, 13);
            this.LabelApp.TabIndex = 1;
            this.LabelApp.Text = "App";
            // 
            // SubmitButton
            // 
            this.SubmitButton.Location = new Point(227, 93);
            this.SubmitButton.Name = "SubmitButton";
            this.SubmitButton.Size = new Size(101, 23);
            this.SubmitButton.TabIndex = 4;
            this.SubmitButton.Text = "Delete all items";
            this.SubmitButton.UseVisualStyleBackColor = true;
            this.SubmitButton.Click += new EventHandler(this.SubmitButton_Click);
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new Point(44, 54);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(284, 21);
            this.comboBox1.TabIndex = 0;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new Point(45, 98);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(165, 12);
            this.progressBar1.Style = ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 6;
            // 
            // label1
            // 
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(311, 34);
            this.label1.TabIndex = 7;
            this.label1.Text = "Choose the app namespace. All Outlook items (like appointments, task, etc) will be deleted. \r\n";
            // 
            // CleanOutlook
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(335, 128);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.SubmitButton);
            this.Controls.Add(this.LabelApp);
            this.Controls.Add(this.comboBox1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "CleanOutlook";
            this.Text = "Clean Outlook";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
