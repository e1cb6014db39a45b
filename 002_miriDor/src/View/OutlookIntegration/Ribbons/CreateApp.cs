/*
 * Creates the files of a new app from three text boxes. It checks the namespace and title, refuses
 * a namespace whose manifest or folder already exists, and creates the app folder. It then writes
 * an XML manifest whose Link points at main.js, and a stub main.js that passes the namespace to
 * velveto.app.load with an empty init function. Each refusal shows a message and leaves the form
 * open, while success reports the folder and closes the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using miriDor.Settings;

namespace miriDor.View.OutlookIntegration.Ribbons
{
    /// <summary>
    /// Starts a new app for development: writes its manifest (apps\&lt;namespace&gt;.xml) and a
    /// script (apps\&lt;namespace&gt;\main.js) that registers the app object. Installing it is
    /// left to the store or the app setup.
    /// </summary>
    internal class CreateApp : Form
    {
        private Label labelNamespace;
        private Label labelTitle;
        private Label labelDescription;
        private TextBox textNamespace;
        private TextBox textTitle;
        private TextBox textDescription;
        private Button createButton;

        public CreateApp()
        {
            InitializeComponent();
        }

        private void createButton_Click(object sender, EventArgs e)
        {
            string ns = textNamespace.Text.Trim();
            string title = textTitle.Text.Trim();
            // The namespace names files and folders, so only plain name characters are taken.
            if (!Regex.IsMatch(ns, @"^[A-Za-z0-9_\-]+(\.[A-Za-z0-9_\-]+)*$") || title.Length == 0)
            {
                // Reached for a namespace such as "com..app", ".app", "my app" or an empty one, or
                // for a blank title; the description may stay empty.
                MessageBox.Show("Please enter a namespace (like com.example.app) and a title.", "Create app");
                return;
            }

            string manifestFile = Path.Combine(Constants.AppsFolder, ns + ".xml");
            string appFolder = Path.Combine(Constants.AppsFolder, ns);
            // Either the manifest or the folder counts as taken, so a name that has only one of
            // the two is refused as well.
            if (File.Exists(manifestFile) || Directory.Exists(appFolder))
            {
                MessageBox.Show("An app with the namespace " + ns + " exists already.", "Create app");
                return;
            }

            // CreateDirectory also creates a missing apps folder, which the manifest saved next to
            // the app folder needs.
            Directory.CreateDirectory(appFolder);
            // Every new app starts with version 1.0.0 and id and versionId "0"; title_url stays
            // empty.
            new XDocument(
                new XElement("Module",
                    new XElement("ModulePrefs",
                        new XAttribute("namespace", ns),
                        new XAttribute("title", title),
                        new XAttribute("title_url", ""),
                        new XAttribute("description", textDescription.Text.Trim()),
                        new XAttribute("version", "1.0.0"),
                        new XAttribute("id", "0"),
                        new XAttribute("versionId", "0")),
                    new XElement("Link",
                        new XAttribute("rel", "script"),
                        new XAttribute("href", "main.js")))).Save(manifestFile);
            // For "com.example.app" this writes velveto.app.load("com.example.app", { init:
            // function () { } }); with CRLF line breaks. The namespace check keeps quotes and
            // backslashes out of the string literal.
            File.WriteAllText(Path.Combine(appFolder, "main.js"),
                "velveto.app.load(\"" + ns + "\", {\r\n    init: function () {\r\n    }\r\n});\r\n");

            MessageBox.Show("The app was created in " + appFolder + ".", "Create app");
            Close();
        }

        private void InitializeComponent()
        {
            this.labelNamespace = new Label();
            this.labelTitle = new Label();
            this.labelDescription = new Label();
            this.textNamespace = new TextBox();
            this.textTitle = new TextBox();
            this.textDescription = new TextBox();
            this.createButton = new Button();
            this.SuspendLayout();
            // 
            // labels
            // 
            this.labelNamespace.AutoSize = true;
            this.labelNamespace.Location = new Point(12, 15);
            this.labelNamespace.Text = "Namespace";
            this.labelTitle.AutoSize = true;
            this.labelTitle.Location = new Point(12, 45);
            this.labelTitle.Text = "Title";
            this.labelDescription.AutoSize = true;
            this.labelDescription.Location = new Point(12, 75);
            this.labelDescription.Text = "Description";
            // 
            // text boxes
            // 
            this.textNamespace.Location = new Point(90, 12);
            this.textNamespace.Size = new Size(238, 20);
            this.textNamespace.TabIndex = 0;
            this.textTitle.Location = new Point(90, 42);
            this.textTitle.Size = new Size(238, 20);
            this.textTitle.TabIndex = 1;
            this.textDescription.Location = new Point(90, 72);
            this.textDescription.Size = new Size(238, 20);
            this.textDescription.TabIndex = 2;
            // 
            // createButton
            // 
            this.createButton.Location = new Point(227, 105);
            this.createButton.Size = new Size(101, 23);
            this.createButton.TabIndex = 3;
            this.createButton.Text = "Create app";
            this.createButton.Click += new EventHandler(this.createButton_Click);
            // 
            // CreateApp
            // 
            this.ClientSize = new Size(340, 140);
            this.Controls.Add(this.labelNamespace);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.textNamespace);
            this.Controls.Add(this.textTitle);
            this.Controls.Add(this.textDescription);
            this.Controls.Add(this.createButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "CreateApp";
            this.Text = "Create app";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
