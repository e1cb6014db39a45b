/*
 * Builds a hidden WinForms form whose inner panel, holding a logo, a text label and a separator,
 * is handed out by handle and then moved, sized, shown and repainted through public methods.
 * Setters for notification count, active state, loader state and clickability update those child
 * controls, marshalling to the UI thread when called from another thread. Clicks on the label or
 * its background strip go to the injected INavigationHandler, but only while Clickable is true,
 * which setting LoaderActive to false also turns on. Drag-and-drop on the panel goes through a
 * LocalDropTarget that is given this form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using miriDor.Properties;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.View.OutlookIntegration
{
    public class NavigationForm : Form
    {
        /// <summary>
        /// The signatures of these delegates match ShowPanel/HidePanel, InvalidatePanel,
        /// SetPanelBounds and SetCoords, so those methods can be passed with their arguments to
        /// InvokeOnPanel.
        /// </summary>
        public delegate void InvokeVisibility();

        public delegate void InvokeRepaint();

        public delegate void InvokeSetBounds(int x, int y, int width, int height);

        public delegate void InvokeSetCoords(int x, int y);

        private INavigationHandler eventHandler;

        private IContainer components = null;
        private Panel backgroundPanel;
        private Label velvetoLabel;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private Panel panel;

        public int NewNotifications
        {
            set
            {
                // Zero shows the bare name. Any other value, including a negative one, is appended
                // in parentheses, so 3 gives "velveto (3)".
                if (value == 0)
                {
                    if (velvetoLabel.InvokeRequired)
                    {
                        velvetoLabel.Invoke(new MethodInvoker(() => velvetoLabel.Text = "velveto"));
                    }
                    else
                    {
                        velvetoLabel.Text = "velveto";
                    }
                }
                else
                {
                    if (velvetoLabel.InvokeRequired)
                    {
                        velvetoLabel.Invoke(new MethodInvoker(() => velvetoLabel.Text = "velveto (" + value + ")"));
                    }
                    else
                    {
                        velvetoLabel.Text = "velveto (" + value + ")";
                    }

                }
            }
        }

        /// <summary>
        /// VelvetoActive swaps the label between these two instances; the constructor applies
        /// defaultFont, replacing the bold font set in InitializeComponent, so the entry starts in
        /// the inactive look.
        /// </summary>
        private Font defaultFont = new Font("Segoe UI", 8);
        private Font boldFont = new Font("Segoe UI", 8, FontStyle.Bold );

        public bool VelvetoActive
        {
            set
            {
                if (value)
                {
                    // Only backgroundPanel is tested because both controls were created together
                    // on the form's thread; BeginInvoke queues the changes and returns without
                    // waiting, unlike the other setters, which block on Invoke.
                    if (backgroundPanel.InvokeRequired)
                    {
                        backgroundPanel.BeginInvoke(new MethodInvoker(() => backgroundPanel.BackColor = OutlookInfo.FolderSelectionBackground));
                        velvetoLabel.BeginInvoke(new MethodInvoker(() => velvetoLabel.Font = boldFont));
                    }
                    else
                    {
                        backgroundPanel.BackColor = OutlookInfo.FolderSelectionBackground;
                        velvetoLabel.Font = boldFont;
                    }
                }
                else
                {
                    if (backgroundPanel.InvokeRequired)
                    {
                        backgroundPanel.BeginInvoke(new MethodInvoker(() => backgroundPanel.BackColor = OutlookInfo.NavigationBackColor));
                        velvetoLabel.BeginInvoke(new MethodInvoker(() => velvetoLabel.Font = defaultFont));
                    }
                    else
                    {
                        backgroundPanel.BackColor = OutlookInfo.NavigationBackColor;
                        velvetoLabel.Font = defaultFont;
                    }
                }
            }
        }

        /// <summary>
        /// True swaps in the loader image and leaves Clickable unchanged; false restores the logo
        /// and also makes the entry clickable, so ending a load is what enables navigation.
        /// </summary>
        public bool LoaderActive
        {
            set
            {
                if (value)
                {
                    if (pictureBox1.InvokeRequired)
                    {
                        pictureBox1.Invoke(new MethodInvoker(() => pictureBox1.Image = Resources.loader24));
                    }
                    else
                    {
                        pictureBox1.Image = Resources.loader24;
                    }
                }
                else
                {

                    if (pictureBox1.InvokeRequired)
                    {
                        pictureBox1.Invoke(new MethodInvoker(() => pictureBox1.Image = Resources.logo24));
                    }
                    else
                    {
                        pictureBox1.Image = Resources.logo24;
                    }
                    Clickable = true;
                }

                
            }
        }

        /// <summary>
        /// Starts false, so clicks are ignored until Clickable is set or LoaderActive is set to
        /// false, even though the designer already gives the label a hand cursor.
        /// </summary>
        private bool _clickable = false;
        public bool Clickable
        {
            get
            {
                return _clickable;
            }
            set
            {
                _clickable = value;
                if (_clickable)
                {
                    if (velvetoLabel.InvokeRequired)
                    {
                        velvetoLabel.Invoke(new MethodInvoker(() => velvetoLabel.Cursor = Cursors.Hand));
                    }
                    else
                    {
                        velvetoLabel.Cursor = Cursors.Hand;
                    }

                }
                else
                {
                    if (velvetoLabel.InvokeRequired)
                    {
                        velvetoLabel.Invoke(new MethodInvoker(() => velvetoLabel.Cursor = Cursors.Default));
                    }
                    else
                    {
                        velvetoLabel.Cursor = Cursors.Default;
                    }
                }
            }
        }

        public NavigationForm(INavigationHandler handler)
        {
            // Must run first, because the controls touched below are null until they are created
            // here.
            InitializeComponent();
            eventHandler = handler;
            panel.BackColor = OutlookInfo.NavigationBackColor;
            backgroundPanel.BackColor = OutlookInfo.NavigationBackColor;
            velvetoLabel.Font = defaultFont;
        }

        protected override void SetVisibleCore(bool value)
        {
            // Passes false whatever the caller asks, so the form window itself never shows; only
            // the panel is exposed, through GetPanelHandle and the panel methods.
            base.SetVisibleCore(false);
        }

        public IntPtr GetPanelHandle()
        {
            // Reading Handle creates the panel's window handle on the calling thread if it does
            // not exist yet.
            return panel.Handle;
        }

        public bool InvokeOnPanelRequired()
        {
            return panel.InvokeRequired;
        }

        public void InvokeOnPanel(Delegate d, params object[] args)
        {
            // Runs d synchronously on the panel's thread, and only when the caller is on another
            // thread; InvokeOnPanelRequired lets callers check this first.
            if (panel.InvokeRequired)
            {
                panel.Invoke(d, args);
            }
        }

        public Rectangle GetPanelBounds()
        {
            return panel.Bounds;
        }

        public void SetCoords(int left, int top)
        {
            panel.Left = left;
            panel.Top = top;
        }

        public void SetPanelBounds(int x, int y, int width, int height)
        {
            panel.Left = x;
            panel.Top = y;
            panel.Width = width;
            panel.Height = height;

            // The background strip keeps a fixed right margin that differs by OutlookVersion; for
            // example, width 200 with the strip at X 38 gives 200 - 38 - 22 = 140 for 14.0 or
            // lower. For any other version the strip keeps its current width.
            if ( OutlookInfo.OutlookVersion <= 14.0) 
            {
                backgroundPanel.Width = width - backgroundPanel.Location.X - 22;
            }
            else if (OutlookInfo.OutlookVersion == 15.0)
            {
                backgroundPanel.Width = width - backgroundPanel.Location.X - 23;
            }
            
        }

        public void ShowPanel()
        {
            panel.Show();
        }

        public void HidePanel()
        {
            panel.Hide();
        }

        public void InvalidatePanel()
        {
            panel.Invalidate();
        }

        public void panel_DragEnter(object sender, DragEventArgs e)
        {

            var formats = e.Data.GetFormats();
            foreach (var format in formats)
            {
                System.Diagnostics.Trace.WriteLine(format);
            }
            // Every drag is accepted as a copy whatever formats it carries; the loop only traces
            // the format names.
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Takes a WPF data object rather than WinForms DragEventArgs and is not wired in
        /// InitializeComponent; it traces the formats and answers every drop with the same message
        /// box.
        /// </summary>
        public void panel_DragDrop(object sender, System.Windows.DataObject d)
        {
            var formats = d.GetFormats();
            foreach (var format in formats)
            {
                System.Diagnostics.Trace.WriteLine(format);
            }
            System.Windows.MessageBox.Show("This is not possible yet, but we're working on it :)", "Soon!",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
        }

        LocalDropTarget myDropTarget;

        public SafeNativeMethods.IOleDropTarget GetDropTarget()
        {
            // A new target is built on each call and replaces the previous one in the field; it is
            // given this form through its Form property.
            myDropTarget = new LocalDropTarget();
            myDropTarget.Form = this;
            return myDropTarget;
        }


        private void velvetoLabel_Click(object sender, EventArgs e)
        {
            // Both click handlers share this body: HandleNavigation runs only when Clickable is
            // true, and any exception it throws is logged at end-user level and shown in a message
            // box instead of leaving the event handler.
            try
            {
                if (Clickable)
                {
                    eventHandler.HandleNavigation();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error while handling navigation click", ex, LogLevel.enduser, Severity.error);
                MessageBox.Show("Error while handling navigation, please contact support (contact@support.example)!");
            }
        }

        private void backgroundPanel_Click(object sender, EventArgs e)
        {
            try
            {
                if (Clickable)
                {
                    eventHandler.HandleNavigation();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error while handling navigation click", ex, LogLevel.enduser, Severity.error);
                MessageBox.Show("Error while handling navigation, please contact support (contact@support.example)!");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The label sits inside backgroundPanel and both have click handlers, so clicking the text
        /// or the strip around it navigates; pictureBox2 is docked to the bottom of panel as a
        /// 2-pixel-high separator under the logo and label.
        /// </summary>
        private void InitializeComponent()
        {
            this.backgroundPanel = new Panel();
            this.velvetoLabel = new Label();
            this.pictureBox1 = new PictureBox();
            this.pictureBox2 = new PictureBox();
            this.panel = new Panel();
            this.backgroundPanel.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // backgroundPanel
            // 
            this.backgroundPanel.Controls.Add(this.velvetoLabel);
            this.backgroundPanel.Location = new Point(38, 10);
            this.backgroundPanel.Name = "backgroundPanel";
            this.backgroundPanel.Size = new Size(165, 16);
            this.backgroundPanel.TabIndex = 1;
            this.backgroundPanel.Click += new EventHandler(this.backgroundPanel_Click);
            // 
            // velvetoLabel
            // 
            this.velvetoLabel.AutoSize = true;
            this.velvetoLabel.BackColor = Color.Transparent;
            this.velvetoLabel.Cursor = Cursors.Hand;
            this.velvetoLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.velvetoLabel.Location = new Point(2, 1);
            this.velvetoLabel.MinimumSize = new Size(70, 10);
            this.velvetoLabel.Name = "velvetoLabel";
            this.velvetoLabel.Size = new Size(70, 13);
            this.velvetoLabel.TabIndex = 2;
            this.velvetoLabel.Text = "velveto";
            this.velvetoLabel.Click += new EventHandler(this.velvetoLabel_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Resources.logo24;
            this.pictureBox1.Location = new Point(7, 5);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(26, 26);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Dock = DockStyle.Bottom;
            this.pictureBox2.Image = Resources.outlookSeparatorNoBg;
            this.pictureBox2.Location = new Point(0, 38);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(200, 2);
            this.pictureBox2.TabIndex = 1;
            this.pictureBox2.TabStop = false;
            // 
            // panel
            // 
            this.panel.Controls.Add(this.pictureBox2);
            this.panel.Controls.Add(this.pictureBox1);
            this.panel.Controls.Add(this.backgroundPanel);
            this.panel.Location = new Point(31, 42);
            this.panel.Name = "panel";
            this.panel.Size = new Size(200, 40);
            this.panel.TabIndex = 0;
            // 
            // NavigationForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(284, 262);
            this.Name = "NavigationForm";
            this.ShowInTaskbar = false;
            this.Text = "NavigationForm";
            this.backgroundPanel.ResumeLayout(false);
            this.backgroundPanel.PerformLayout();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            ((ISupportInitialize)(this.pictureBox2)).EndInit();
            this.panel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
