/*
 * Lets the user pick an app that has OAuth services, then one of its services, and asks
 * OAuthFacade to drop that service's token. A message then says what the next request will need.
 * The app list is filled once in the constructor. Choosing an app refills the service list from
 * that app's oauthServices keys. The button acts only when both lists have a choice, and it closes
 * the form after the message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Oauth;
using miriDor.Model.Entities;

namespace miriDor.View.OutlookIntegration.Ribbons
{
    /// <summary>
    /// Clears the stored access token of one OAuth service of an app, so the next request of the
    /// app refreshes it (or asks to sign in again without a refresh token).
    /// </summary>
    internal class InvalidateOAuthToken : Form
    {
        private AppFacade appFacade;
        private OAuthFacade oAuthFacade;
        private Label labelApp;
        private Label labelService;
        private ComboBox comboApp;
        private ComboBox comboService;
        private Button submitButton;

        public InvalidateOAuthToken(AppFacade appFacade, OAuthFacade oAuthFacade)
        {
            this.appFacade = appFacade;
            this.oAuthFacade = oAuthFacade;

            InitializeComponent();

            // Only apps with OAuth services can be chosen.
            foreach (App a in appFacade.GetApps())
            {
                // Apps whose services are null or empty would leave the service list empty, so
                // they are not offered.
                if (a.oauthServices != null && a.oauthServices.Count > 0)
                {
                    comboApp.Items.Add(a.appNamespace);
                }
            }
        }

        private void comboApp_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared first, so services of the app chosen before never remain next to the new
            // app's.
            comboService.Items.Clear();
            var ns = comboApp.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(ns)) return;

            // The app is fetched again by its namespace, and the keys of its oauthServices are the
            // service names offered.
            foreach (string serviceName in appFacade.GetApp(ns).oauthServices.Keys)
            {
                comboService.Items.Add(serviceName);
            }
            // Preselecting the first service lets the user submit after choosing only the app.
            if (comboService.Items.Count > 0)
                comboService.SelectedIndex = 0;
        }

        private void submitButton_Click(object sender, EventArgs e)
        {
            var ns = comboApp.SelectedItem as string;
            var service = comboService.SelectedItem as string;
            // With drop-down lists, no choice gives null, and the click does nothing and keeps the
            // form open.
            if (string.IsNullOrWhiteSpace(ns) || string.IsNullOrWhiteSpace(service)) return;

            // The returned flag picks the message: true means the token can be refreshed, false
            // means a new sign-in is needed.
            bool refreshable = oAuthFacade.InvalidateOAuthToken(ns, service);
            MessageBox.Show(refreshable
                ? "The token was invalidated and will be refreshed with the next request."
                : "The token was invalidated; the user has to sign in again.", "Invalidate OAuth token");
            Close();
        }

        private void InitializeComponent()
        {
            this.labelApp = new Label();
            this.labelService = new Label();
            this.comboApp = new ComboBox();
            this.comboService = new ComboBox();
            this.submitButton = new Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.labelApp.AutoSize = true;
            this.labelApp.Location = new Point(12, 15);
            this.labelApp.Text = "App";
            this.labelService.AutoSize = true;
            this.labelService.Location = new Point(12, 45);
            this.labelService.Text = "Service";
            // 
            // comboApp
            // 
            this.comboApp.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboApp.Location = new Point(70, 12);
            this.comboApp.Size = new Size(258, 21);
            this.comboApp.TabIndex = 0;
            this.comboApp.SelectedIndexChanged += new EventHandler(this.comboApp_SelectedIndexChanged);
            // 
            // comboService
            // 
            this.comboService.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboService.Location = new Point(70, 42);
            this.comboService.Size = new Size(258, 21);
            this.comboService.TabIndex = 1;
            // 
            // submitButton
            // 
            this.submitButton.Location = new Point(213, 75);
            this.submitButton.Size = new Size(115, 23);
            this.submitButton.TabIndex = 2;
            this.submitButton.Text = "Invalidate token";
            this.submitButton.Click += new EventHandler(this.submitButton_Click);
            // 
            // InvalidateOAuthToken
            // 
            this.ClientSize = new Size(340, 110);
            this.Controls.Add(this.labelApp);
            this.Controls.Add(this.labelService);
            this.Controls.Add(this.comboApp);
            this.Controls.Add(this.comboService);
            this.Controls.Add(this.submitButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "InvalidateOAuthToken";
            this.Text = "Invalidate OAuth token";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
