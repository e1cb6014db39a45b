/*
 * Connects Outlook's main explorer to a NavigationControl, so that showing the Velveto view is
 * carried out as a switch to a dedicated Outlook folder. Initialize must run first: it takes the
 * active explorer, hooks its folder switches, finds the target folder in the default store, hands
 * itself to the control and shows the control's form on a separate thread. HandleNavigation then
 * flags the next switch and moves the explorer to that folder, and the switch handler reports the
 * flag and updates VelvetoActive.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View.OutlookIntegration;
using NameSpace = Microsoft.Office.Interop.Outlook.NameSpace;

namespace miriDor.View.Chromium
{
    internal class NavigationController : INavigationHandler
    {
        public event NavigationHandler NavigationTriggered;

        private Explorer _mainExplorer = null;

        /// <summary>
        /// Gets the Outlook main explorer view
        /// </summary>
        public Explorer MainExplorer
        {
            get { return _mainExplorer; }
        }

        /// <summary>
        /// Gets the Outlook main window
        /// </summary>
        public OutlookMainWindow MainWindow
        {
            // Wraps the handle the control currently holds in a new object on each read; after
            // Shutdown that handle is IntPtr.Zero.
            get { return new OutlookMainWindow(navControl.MainWindowHandle); }
        }

        public bool VelvetoActive
        {
            get { return this._velvetoActive; }
            set 
            {
                this._velvetoActive = value;
                this.navControl.VelvetoActive = value;
            }
        }

        public int NewNotifications
        {
            set
            {
                if (navControl != null)
                    navControl.NewNotifications = value;
            }
        }

        public bool LoaderActive
        {
            set
            {
                if (navControl != null)
                    navControl.LoaderActive = value;
            }
        }

        public bool IsInitialized { get { return navControl != null && navControl.Init; } }

        /// <summary>
        /// folder Velveto just adds
        /// </summary>
        public Folder TargetFolder { get; set; }

        public NameSpace Namespace { get; set; }

        public Store DefaultStore { get; set; }

        private NavigationControl navControl;
        private UserParameters userParameters;
        private Application outlookApplication;

        private bool showVelveto = false;
        private bool _velvetoActive = false;

        public NavigationController(NavigationControl navControl, Application appl, UserParameters parameters)
        {
            this.navControl = navControl;
            userParameters = parameters;
            this.outlookApplication = appl;
        }

        public void Initialize(bool dbExists = true)
        {
            // Backs the read-only MainExplorer property; its folder switches drive NavigationTriggered.
            _mainExplorer = outlookApplication.ActiveExplorer();
            _mainExplorer.BeforeFolderSwitch += _mainExplorer_BeforeFolderSwitch;
            Store store = outlookApplication.Session.DefaultStore;
            // The folder is looked up in the session's default store, not in the DefaultStore
            // property.
            TargetFolder = OutlookInbox.FindVelvetoFolder(store);

            navControl.HostController = this;
            // The stored unread count is a string parsed with int.Parse, so a non-numeric value
            // throws here before the form thread starts; when dbExists is false the count is left
            // unset.
            if (dbExists && userParameters["notifications.unreadCount"] != null)
                NewNotifications = int.Parse((string)userParameters["notifications.unreadCount"]);
            // Any exception from ShowForm is caught and logged inside the thread body, and the
            // form's boolean result is logged as well.
            SecureThread thread = new SecureThread(() =>
            {
                try
                {
                    bool _result = navControl.ShowForm(dbExists);

                    Logger.Log(" Return Navigation Form " + _result.ToString(), LogLevel.enduser, false, Severity.error);
                }
                catch (System.Exception e)
                {
                    Logger.LogWithException("Serious error in navigation controller message thread.. ending..", e);
                }
            });
            thread.Start(TaskPrio.App);
        }

        #region EventHandlers

        /// <summary>
        /// showVelveto is read and then reset, so only the switch started by HandleNavigation
        /// marks the view active; any other folder switch deactivates it.
        /// </summary>
        private void _mainExplorer_BeforeFolderSwitch(object NewFolder, ref bool Cancel)
        {
            // When NavigationTriggered has no subscribers nothing is updated, and showVelveto
            // stays set until a later switch.
            if (NavigationTriggered != null)
            {
                NavigationTriggered(showVelveto);
                VelvetoActive = showVelveto;
                showVelveto = false;
            }
            // Cancel is cleared on every call, so this handler never blocks a folder switch.
            Cancel = false;
        }

        #endregion

        public void HandleNavigation()
        {
            showVelveto = true;
            // Needs Initialize to have run, since MainExplorer and TargetFolder are set there.
            // Setting CurrentFolder raises BeforeFolderSwitch, which consumes the flag set just
            // above.
            MainExplorer.CurrentFolder = TargetFolder;
        }

        public bool IsNavigationPaneCollapsed()
        {
            return MainExplorer.NavigationPane.IsCollapsed;
        }

        public bool IsVelvetoVisible()
        {
            return VelvetoActive;
        }

        public void Shutdown()
        {
            // Clears the window handle that MainWindow wraps.
            navControl.MainWindowHandle = IntPtr.Zero;
        }

        public void UpdateCounter(int newValue)
        {
            NewNotifications = newValue;
        }
    }

    /// <summary>
    /// Lets a raw window handle be passed where WinForms expects an IWin32Window, for example as
    /// the owner of a dialog.
    /// </summary>
    class OutlookMainWindow : System.Windows.Forms.IWin32Window
    {
        public OutlookMainWindow(IntPtr handle)
        {
            this.Handle = handle;
        }

        public IntPtr Handle { get; set; }
    }
}
