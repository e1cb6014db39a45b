/*
 * Offers every app's namespace in a drop-down list and, on the button, reloads the chosen app in
 * three steps. First its ribbon nodes are unregistered, then the app facade loads the app by
 * namespace, and finally the script engine reloads its scripts; after that the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using miriDor.Controller;
using miriDor.Controller.API.Apps;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Model.Entities;

namespace miriDor.View.OutlookIntegration.Ribbons
{
    /// <summary>
    /// Reloads an app while developing it: drops its ribbon nodes, reads its app row again and
    /// unloads and loads its scripts. Opened from a script call, so the reload runs in the
    /// caller's script context.
    /// </summary>
    internal class LoadApp : Form
    {
        private JavascriptEngine engine;
        private AppFacade appFacade;
        private IRibbonRuntime ribbonRuntime;
        private Label labelApp;
        private ComboBox comboApp;
        private Button reloadButton;

        public LoadApp(JavascriptEngine engine, AppFacade appFacade, IRibbonRuntime ribbonRuntime)
        {
            this.engine = engine;
            this.appFacade = appFacade;
            this.ribbonRuntime = ribbonRuntime;

            InitializeComponent();

            foreach (App a in appFacade.GetApps())
            {
                comboApp.Items.Add(a.appNamespace);
            }
        }

        private void reloadButton_Click(object sender, EventArgs e)
        {
            var ns = comboApp.SelectedItem as string;
            // Without a choice, the click does nothing and the form stays open.
            if (string.IsNullOrWhiteSpace(ns)) return;

            // Runs before the scripts load again, so no ribbon nodes of the previous run are still
            // registered when the reloaded scripts start.
            ribbonRuntime.UnregisterInstanceNodes(ns);
            appFacade.LoadApp(ns);
            engine.ReloadApp(ns);
            Close();
        }

        private void InitializeComponent()
        {
            this.labelApp = new Label();
            this.comboApp = new ComboBox();
            this.reloadButton = new Button();
            this.SuspendLayout();
            // 
            // labelApp
            // 
            this.labelApp.AutoSize = true;
            this.labelApp.Location = new Point(12, 15);
            this.labelApp.Text = "App";
            // 
            // comboApp
            // 
            this.comboApp.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboApp.Location = new Point(50, 12);
            this.comboApp.Size = new Size(278, 21);
            this.comboApp.TabIndex = 0;
            // 
            // reloadButton
            // 
            this.reloadButton.Location = new Point(227, 45);
            this.reloadButton.Size = new Size(101, 23);
            this.reloadButton.TabIndex = 1;
            this.reloadButton.Text = "Reload app";
            this.reloadButton.Click += new EventHandler(this.reloadButton_Click);
            // 
            // LoadApp
            // 
            this.ClientSize = new Size(340, 80);
            this.Controls.Add(this.labelApp);
            this.Controls.Add(this.comboApp);
            this.Controls.Add(this.reloadButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "LoadApp";
            this.Text = "Reload app";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
