/*
 * Hosts a CefWebBrowser in a WinForms window whose title, size and border come from a
 * DialogConfig. The browser is attached only when CreateBrowserControl is called. Dispose removes
 * it from the form again, so disposing the form does not dispose the browser.
 */
using System;
using System.Windows.Forms;
using CefGlue.Windows.Forms;

namespace miriDor.View.Chromium
{
    internal class ChromiumDialog : Form
    {
        public event EventHandler UserClose;

        private CefWebBrowser browser;
        private System.ComponentModel.IContainer components = null;

        public ChromiumDialog(CefWebBrowser browser, DialogConfig conf)
        {
            InitializeComponent();
            this.Text = conf.Title;
            // Height and Width replace the 370 by 354 client size set in InitializeComponent, and
            // they measure the whole window including its border.
            this.Height = conf.Height;
            this.Width = conf.Width;
            if (conf.Resizable)
                this.FormBorderStyle = FormBorderStyle.Sizable;
            else
                this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = conf.Resizable;
            this.browser = browser;
        }

        public void CreateBrowserControl()
        {
            browser.Dock = System.Windows.Forms.DockStyle.Fill;
            browser.BackColor = System.Drawing.Color.White;
            browser.Parent = this;
            browser.Show();
            browser.BringToFront();
        }


        private void ChromiumDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Only a close with reason UserClosing raises UserClose, and it passes null event
            // arguments; other reasons, such as application exit or Windows shutdown, raise
            // nothing.
            if(e.CloseReason == CloseReason.UserClosing)
                if(UserClose != null)
                    UserClose(this, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (browser != null)
            {
                browser.Hide();
                // Removing the browser from Controls before base.Dispose keeps WinForms from
                // disposing it along with the form's child controls.
                this.Controls.Remove(browser);
                browser = null;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChromiumDialog));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(370, 354);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ChromiumDialog";
            this.Text = "ChromiumDialog";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ChromiumDialog_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
