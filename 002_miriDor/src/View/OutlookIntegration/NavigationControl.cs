/*
 * Keeps a fixed-height strip open inside the Outlook explorer window and docks a NavigationForm
 * panel into it. ShowForm finds the main window, its scroll container, navigation panel and ribbon
 * through LoadWindowHandles, and subclasses them. ResizeOutlookComponents then shifts the scroll
 * container down by NAV_FORM_HEIGHT, and RepositionNavigationForm places the panel in the gap
 * before the panel's message loop starts. Later window, ribbon and redraw messages update
 * yPositionScrollPane and the ribbon flags, then raise AdjustNavigationControl, which is throttled
 * to 100 ms and ends in AdjustFormAfterChange repeating the resize and reposition. The four static
 * ribbon heights are shared by all instances and are recalibrated from the first measured
 * position.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using System.Diagnostics;
using System.Threading;
using miriDor.Utilities;

using Outlook = Microsoft.Office.Interop.Outlook;
using OutlookTools = Microsoft.Office.Tools.Outlook;

using miriDor.View.WindowCore;
using miriDor.Utilities.Logging;
using System.Reactive.Linq;
using System.Drawing;

namespace miriDor.View.OutlookIntegration
{
    /// <summary>
    /// Built from the Outlook application alone; HostController has to be assigned before ShowForm,
    /// because the form and several handlers read it and the constructor does not set it.
    /// </summary>
    class NavigationControl
    {
        #region Properties

        /// <summary>
        /// Created lazily by ShowForm and reused on later attempts; it stays null until then, so
        /// the property setters at the end drop their values.
        /// </summary>
        private NavigationForm navForm;
        /// <summary>
        /// Captured once from ActiveExplorer in ShowForm and kept; LoadWindowHandles reads it
        /// without a null check, so it must be set first.
        /// </summary>
        private Outlook.Explorer currentExplorer;
        /// <summary>
        /// Pixel height of the strip: the scroll container is moved down and shortened by this
        /// amount, and the panel gets exactly this height.
        /// </summary>
        private const int NAV_FORM_HEIGHT = 40;

        /// <summary>
        /// Standard SetWindowPos flags for keeping size, position and Z order; they are combined as
        /// bit flags.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;

        private Outlook.Application outlookApp;

        /// <summary>
        /// Raised by the message handlers instead of resizing directly; LoadWindowHandles turns it
        /// into a throttled stream, so a burst of messages leads to a single AdjustFormAfterChange.
        /// </summary>
        public event EventHandler AdjustNavigationControl;
        IDisposable adjustEventSubscription;

        /// <summary>
        /// Assigned on every LoadWindowHandles call; ResizeOutlookComponents maps coordinates into
        /// this window's client area.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; }
        /// <summary>
        /// Found by class or title under the main window; the subclassers are attached to these
        /// handles only on the first successful LoadWindowHandles.
        /// </summary>
        private IntPtr navigationPanel, scrollContainer, ribbonPanel;
        /// <summary>
        /// Set true in ShowForm just before the message loop starts; ShowForm returns at once while
        /// it is true, and AdjustFormAfterChange does nothing while it is false.
        /// </summary>
        public bool Init { get; set; }

        bool EventsRegistered { get; set; }
        bool CreationInProcess { get; set; }

        /// <summary>
        /// Set by Hide, so that ShowInternal reloads the handles and shows the panel only after a
        /// preceding Hide.
        /// </summary>
        private bool IsHidden = false;

        /// <summary>
        /// Last known collapsed state of the navigation pane, used by the SetRedraw handler to
        /// detect the switch from collapsed to expanded.
        /// </summary>
        private bool isNavigationPaneCollapsed = false;
        /// <summary>
        /// True from SizingStarted until SizingEnded; while it is set, SetRedraw messages are
        /// ignored, and SizingEnded knows it has to adjust.
        /// </summary>
        private bool isRedrawFromSizing = false;
        /// <summary>
        /// Tells the maximized and minimized handlers which ribbon values to use; set by the ribbon
        /// events and by first detection when the measured top is below 100.
        /// </summary>
        private bool ribbonCollapsed = false;
        /// <summary>
        /// Tracks the mouse button on the main window; AirSpaceNotification skips adjusting while
        /// it is down.
        /// </summary>
        private bool mouseCurrentlyDown = false;
        /// <summary>
        /// Counts SetRedraw(true) messages after the navigation pane expands again; the adjustment
        /// waits for the third one.
        /// </summary>
        private int redrawCount = 0;


        /// <summary>
        /// Client Y of the scroll container top for each ribbon and window state. These defaults
        /// are overwritten on the first ResizeOutlookComponents call, and GetRelatedHeight pairs
        /// the maximized and minimized values of the same ribbon state.
        /// </summary>
        public static int OutlookRibbonCollapsedWindowMaximizedHeight = 58;
        public static int OutlookRibbonCollapsedWindowMinimizedHeight = 54;
        public static int OutlookRibbonExpandedWindowMaximizedHeight = 146;
        public static int OutlookRibbonExpandedWindowMinimizedHeight = 142;
        public static int Outlook2013RibbonHiddenWindowHeight = 24;

        /// <summary>
        /// Client Y where the panel is placed, which is the scroll container's top before it is
        /// shifted; 0 means not yet measured, and ResizeOutlookComponents then uses the container's
        /// own position.
        /// </summary>
        private int yPositionScrollPane = 0;

        /// <summary>
        /// Screen rectangle of the scroll container read by the last ResizeOutlookComponents call;
        /// SizingStarted and RepositionNavigationForm reuse its width and height.
        /// </summary>
        private Rectangle scrollContainerRect;

        /// <summary>
        /// Cleared by the first ResizeOutlookComponents call, which measures yPositionScrollPane
        /// and derives the four static heights from it.
        /// </summary>
        private bool firstRibbonDetection = true;

        /// <summary>
        /// Created once in LoadWindowHandles; the navigation bar subclasser exists only when
        /// OutlookVersion is 15.
        /// </summary>
        SubclassedWindow subclassedScrollPanel;
        SubclassedWindow subclassedMainWindow;
        SubclassedWindow subclassedNavigationBar;
        SubclassedRibbonBar subclassedRibbonBar;

        public delegate void ExitApp();

        public INavigationHandler HostController { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// ctor
        /// </summary>
        public NavigationControl(Outlook.Application appl)
        {
            // Only the application is stored here; windows, form and subscriptions are set up
            // later by ShowForm.
            Init = false;
            EventsRegistered = false;
            CreationInProcess = false;

            outlookApp = appl;
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Deactivate
        /// </summary>
        private void Deactivate()
        {
        }

        /// <summary>
        /// Hide
        /// </summary>
        private void Hide()
        {
            // HidePanel is marshalled to the panel's thread through InvokeOnPanel; IsHidden then
            // tells a later ShowInternal that it must show the panel again.
            navForm.InvokeOnPanel(new NavigationForm.InvokeVisibility(navForm.HidePanel));
            IsHidden = true;
        }

        /// <summary>
        /// ShowInternal
        /// </summary>
        private void ShowInternal()
        {
            if (IsHidden)
            {
                // Handles are looked up again before the panel is shown, so the subclassed windows
                // and MainWindowHandle match the current explorer.
                LoadWindowHandles();
                IsHidden = false;
                navForm.InvokeOnPanel(new NavigationForm.InvokeVisibility(navForm.ShowPanel));
            }
        }

        /// <summary>
        /// IsExplorerValid
        /// </summary>
        /// <returns></returns>
        private bool IsExplorerValid()
        {
            // Valid means an explorer has been captured and its navigation pane is visible, which
            // is the same precondition LoadWindowHandles checks first.
            return currentExplorer != null && currentExplorer.IsPaneVisible(Outlook.OlPane.olNavigationPane);
        }

        /// <summary>
        /// CloseForm
        /// </summary>
        public void CloseForm()
        {
            if (navForm != null)
            {
                // Exceptions from Close or Dispose are swallowed, so the main window Close handler
                // can call this whatever state the form is in.
                try
                {
                    navForm.Close();
                    navForm.Dispose();
                }
                catch { }
            }
        }

        #endregion

        #region Event Handlers


        private void subclassedMainWindow_MouseUp(object sender, EventArgs e)
        {
            mouseCurrentlyDown = false;
        }

        /// <summary>
        /// Paired with MouseUp: the flag stops AirSpaceNotification from adjusting during a press,
        /// and SizingEnded clears it as well.
        /// </summary>
        private void subclassedMainWindow_MouseDown(object sender, EventArgs e)
        {
            mouseCurrentlyDown = true;
        }

        private void subclassedNavigationBar_AirSpaceNotification(object sender, EventArgs e)
        {
            Logger.Log("AirspaceNotification", LogLevel.verbose);
            if (HostController.IsNavigationPaneCollapsed())
            {
                // A zero rectangle hides the panel while the pane is collapsed; recording the
                // state makes the SetRedraw handler wait for the third redraw once the pane opens
                // again.
                navForm.InvokeOnPanel(new NavigationForm.InvokeSetBounds(navForm.SetPanelBounds), new object[] { 0, 0, 0, 0 });
                isNavigationPaneCollapsed = true;
            }
            else
            {
                // No adjustment is queued while a mouse button is held on the main window;
                // SizingEnded queues one when a resize drag ends.
                if (!mouseCurrentlyDown)
                {
                    AdjustNavigationControl(this, null);
                }
            }
        }

        private void subclassedRibbonBar_RibbonExpanded(object sender, EventArgs e)
        {
            Logger.Log("RibbonExpanded", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);
            // Keeps the window variant and switches to the expanded ribbon: only the
            // collapsed-minimized value maps to expanded-minimized, and any other value, an
            // unknown one included, goes to expanded-maximized. With the defaults, 54 becomes 142
            // and 58 becomes 146.
            if (this.yPositionScrollPane == OutlookRibbonCollapsedWindowMinimizedHeight)
            {
                this.yPositionScrollPane = OutlookRibbonExpandedWindowMinimizedHeight;
            }
            else
            {
                this.yPositionScrollPane = OutlookRibbonExpandedWindowMaximizedHeight;
            }

            this.ribbonCollapsed = false;

            AdjustNavigationControl(this, null);
        }

        private void subclassedRibbonBar_RibbonCollapsed(object sender, EventArgs e)
        {
            Logger.Log("RibbonCollapsed", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);
            // Mirror of the expanded case: with the defaults, 142 becomes 54, and 146 or any other
            // value becomes 58.
            if (this.yPositionScrollPane == OutlookRibbonExpandedWindowMinimizedHeight)
            {
                this.yPositionScrollPane = OutlookRibbonCollapsedWindowMinimizedHeight;
            }
            else
            {
                this.yPositionScrollPane = OutlookRibbonCollapsedWindowMaximizedHeight;
            }

            this.ribbonCollapsed = true;

            AdjustNavigationControl(this, null);
        }

        private void subclassedRibbonBar_RibbonHidden(object sender, EventArgs e)
        {
            Logger.Log("RibbonHidden", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);

            // A hidden ribbon uses one fixed position whatever the window state, and
            // ribbonCollapsed is left as it was; this handler is attached only when OutlookVersion
            // is 15.
            this.yPositionScrollPane = Outlook2013RibbonHiddenWindowHeight;

            AdjustNavigationControl(this, null);
        }

        private void subclassedMainWindow_WindowMinimized(object sender, EventArgs e)
        {
            Logger.Log("WindowMinimized", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);
            // Keeps the ribbon state and picks the minimized-window value; with the defaults and a
            // collapsed ribbon the panel moves to 54.
            if (ribbonCollapsed)
            {
                this.yPositionScrollPane = OutlookRibbonCollapsedWindowMinimizedHeight;
            }
            else
            {
                this.yPositionScrollPane = OutlookRibbonExpandedWindowMinimizedHeight;
            }

            AdjustNavigationControl(this, null);
        }

        private void subclassedMainWindow_WindowMaximized(object sender, EventArgs e)
        {
            Logger.Log("WindowMaximized", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);
            // Keeps the ribbon state and picks the maximized-window value; with the defaults and
            // an expanded ribbon the panel moves to 146.
            if (ribbonCollapsed)
            {
                this.yPositionScrollPane = OutlookRibbonCollapsedWindowMaximizedHeight;
            }
            else
            {
                this.yPositionScrollPane = OutlookRibbonExpandedWindowMaximizedHeight;
            }

            AdjustNavigationControl(this, null);
        }

        private void subclassedMainWindow_SizingStarted(object sender, EventArgs e)
        {
            Logger.Log("SizingStarted", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);

            // Set first, so that SetRedraw messages arriving during the drag are ignored until
            // SizingEnded.
            isRedrawFromSizing = true;

            SafeNativeMethods.POINT topLeftCorner = new SafeNativeMethods.POINT(scrollContainerRect.Left, scrollContainerRect.Top);
            SafeNativeMethods.ScreenToClient(MainWindowHandle, ref topLeftCorner);

            // The scroll container is moved back to yPositionScrollPane at x 0 with the stored
            // height, plus NAV_FORM_HEIGHT for OutlookVersion 15 or later, so it covers the strip
            // while the window is resized; SizingEnded reopens the strip through
            // AdjustNavigationControl.
            int height = scrollContainerRect.Height;
            if (OutlookInfo.OutlookVersion >= 15)
            {
                height += NAV_FORM_HEIGHT;
            }

            SafeNativeMethods.SetWindowPos(scrollContainer, IntPtr.Zero, 0, this.yPositionScrollPane, scrollContainerRect.Width, height, SWP_NOZORDER);
        }

        private void subclassedMainWindow_SizingEnded(object sender, EventArgs e)
        {
            Logger.Log("SizingEnded", LogLevel.verbose);
            Logger.Log("yPositionScrollPane before = " + yPositionScrollPane, LogLevel.verbose);
            // Acts only after SizingStarted; clearing mouseCurrentlyDown here also lets
            // AirSpaceNotification adjust again.
            if (isRedrawFromSizing)
            {
                AdjustNavigationControl(this, null);
                isRedrawFromSizing = false;
                mouseCurrentlyDown = false;
            }
        }

        private void subclassedBodyWindow_SetRedraw(object sender, EventArgs e)
        {
            // When redraw is switched off, the panel bounds are zeroed; when it is switched on
            // outside a sizing drag, the control adjusts unless the navigation pane is collapsed.
            SetRedrawEventArgs e2 = e as SetRedrawEventArgs;
            if (e2.Redraw)
            {
                if (!isRedrawFromSizing)
                {
                    bool navigationPaneCollapsed = HostController.IsNavigationPaneCollapsed();

                    if (!navigationPaneCollapsed)
                    {
                        if (isNavigationPaneCollapsed)
                        {
                            // After the pane reopens, the first two redraws are only counted:
                            // redrawCount goes from 0 to 1 and from 1 to 2, returning early so
                            // isNavigationPaneCollapsed stays true, and the third redraw adjusts
                            // and resets the count.
                            if (redrawCount == 2)
                            {
                                AdjustNavigationControl(this, null);
                                redrawCount = 0;
                            }
                            else
                            {
                                redrawCount++;
                                return;
                            }
                        }
                        else
                        {
                            AdjustNavigationControl(this, null);
                        }
                    }

                    // The early return above skips this line, so the collapsed flag is only
                    // cleared once the delayed adjustment has run.
                    this.isNavigationPaneCollapsed = navigationPaneCollapsed;
                }
            }
            else
            {
                // The panel is shrunk to zero until a later redraw or event triggers an adjustment
                // that places it again.
                navForm.InvokeOnPanel(new NavigationForm.InvokeSetBounds(navForm.SetPanelBounds), new object[] { 0, 0, 0, 0 });
            }
        }


        #endregion

        #region Private Methods

        private bool LoadWindowHandles()
        {
            // Stops before any window lookup when the explorer's navigation pane is hidden.
            if (!currentExplorer.IsPaneVisible(Outlook.OlPane.olNavigationPane))
            {
                Logger.Log("No Navigation Pane visible");
                return false;
            }

            #region MainWindowHandle
            // Polls FindOutlookMainWindow every 100 ms for up to 10 seconds of wall-clock time,
            // blocking the calling thread; the property is assigned on each attempt, so it holds
            // IntPtr.Zero after a timeout.
            long tickSpan = TimeSpan.FromSeconds(10).Ticks;
            long tickStart = DateTime.Now.Ticks;
            while ((MainWindowHandle = FindOutlookMainWindow()) == IntPtr.Zero && DateTime.Now.Ticks - tickStart < tickSpan)
                System.Threading.Thread.Sleep(100);

            if (MainWindowHandle == IntPtr.Zero)
            {
                Logger.Log("MainWindowHandle could not be found in Navigation Control");
                return false;
            }
            #endregion

            // Each lookup takes the first direct child with the given class or title; a missing
            // window logs the main window's tree and returns false, leaving the handles found
            // earlier assigned.
            scrollContainer = SafeNativeMethods.FindWindowEx(MainWindowHandle, IntPtr.Zero, "NetUINativeHWNDHost", null);

            if (scrollContainer == IntPtr.Zero)
            {
                Logger.Log("ScrollContainer could not be found for main wnd " + MainWindowHandle.ToString("X8"));
                Logger.Log(SafeNativeMethods.EnumWindowTree(MainWindowHandle), LogLevel.verbose, false, Severity.info);
                return false;
            }

            #region NavigationPanel
            navigationPanel = SafeNativeMethods.FindWindowEx(scrollContainer, IntPtr.Zero, "NetUIHWND", null);
            if (navigationPanel == IntPtr.Zero)
            {
                Logger.Log("NavigationPanel could not be found for main wnd " + MainWindowHandle.ToString("X8"));
                Logger.Log(SafeNativeMethods.EnumWindowTree(MainWindowHandle), LogLevel.verbose, false, Severity.info);
                return false;
            }
            #endregion

            ribbonPanel = SafeNativeMethods.FindWindowEx(MainWindowHandle, IntPtr.Zero, null, "MsoDockTop");
            if (ribbonPanel == IntPtr.Zero)
            {
                Logger.Log("ribbonPanel could not be found for main wnd " + MainWindowHandle.ToString("X8"));
                Logger.Log(SafeNativeMethods.EnumWindowTree(MainWindowHandle), LogLevel.verbose, false, Severity.info);
                return false;
            }

            #region Subclassing

            // Subclassing and the throttle subscription are set up only once; later calls refresh
            // the handle fields, while the existing subclassers stay on the windows they were
            // first assigned to.
            if (subclassedScrollPanel == null)
            {
                // The AdjustNavigationControl event is wrapped as an observable, and Throttle
                // passes on the last event only after 100 ms without another one. Several messages
                // from one window change therefore cause a single AdjustFormAfterChange, which
                // runs on an Rx scheduler thread rather than on the thread that raised the event.
                IObservable<System.Reactive.EventPattern<EventArgs>> throttledChanged = Observable.FromEventPattern<EventHandler, EventArgs>(
                ev => this.AdjustNavigationControl += ev,
                ev => this.AdjustNavigationControl -= ev);

                adjustEventSubscription = throttledChanged.Throttle(TimeSpan.FromMilliseconds(100)).Subscribe((args) => { AdjustFormAfterChange(); });

                #region Scroll Panel Subclassing

                this.subclassedScrollPanel = new SubclassedWindow(false);
                this.subclassedScrollPanel.AssignHandle(scrollContainer); //main wnd > scrollPane

                // Subscribe to SetRedraw messages.
                this.subclassedScrollPanel.SetRedraw += new EventHandler(this.subclassedBodyWindow_SetRedraw);

                #endregion

                #region Main Window Subclassing


                this.subclassedMainWindow = new SubclassedWindow(false);
                this.subclassedMainWindow.AssignHandle(MainWindowHandle);

                this.subclassedMainWindow.WindowMaximized += new EventHandler(this.subclassedMainWindow_WindowMaximized);
                this.subclassedMainWindow.WindowMinimized += new EventHandler(this.subclassedMainWindow_WindowMinimized);
                this.subclassedMainWindow.SizingStarted += new EventHandler(this.subclassedMainWindow_SizingStarted);
                this.subclassedMainWindow.SizingEnded += new EventHandler(this.subclassedMainWindow_SizingEnded);
                this.subclassedMainWindow.MouseDown += new EventHandler(this.subclassedMainWindow_MouseDown);
                this.subclassedMainWindow.MouseUp += new EventHandler(this.subclassedMainWindow_MouseUp);
                // Close leads to subclassedMainWindow_Close, which tears down the panel and
                // subclassers and shuts down the host.
                this.subclassedMainWindow.Close += new EventHandler(this.subclassedMainWindow_Close);

                #endregion

                #region Ribbon Bar Subclassing

                this.subclassedRibbonBar = new SubclassedRibbonBar();
                this.subclassedRibbonBar.AssignHandle(ribbonPanel);

                this.subclassedRibbonBar.RibbonCollapsed += new EventHandler(this.subclassedRibbonBar_RibbonCollapsed);
                this.subclassedRibbonBar.RibbonExpanded += new EventHandler(this.subclassedRibbonBar_RibbonExpanded);

                // RibbonHidden and the navigation bar subclasser are attached only when
                // OutlookVersion is exactly 15.
                if (OutlookInfo.OutlookVersion == 15) //Subclassing only available for Outlook 2013
                {
                    this.subclassedRibbonBar.RibbonHidden += new EventHandler(this.subclassedRibbonBar_RibbonHidden);

                    #region Navigation Bar Subclassing

                    this.subclassedNavigationBar = new SubclassedWindow(true);
                    this.subclassedNavigationBar.AssignHandle(navigationPanel);

                    this.subclassedNavigationBar.AirSpaceNotification += new EventHandler(this.subclassedNavigationBar_AirSpaceNotification);

                    #endregion

                }

                #endregion
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Closes the panel first, then detaches the subclassers of the main window, scroll panel
        /// and ribbon, and finally asks the host to shut down.
        /// </summary>
        private void subclassedMainWindow_Close(object sender, EventArgs e)
        {
            this.CloseForm();

            this.subclassedMainWindow.ReleaseHandle();
            this.subclassedScrollPanel.ReleaseHandle();
            this.subclassedRibbonBar.ReleaseHandle();

            this.HostController.Shutdown();
        }

        /// <summary>
        /// ShowForm
        /// </summary>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool ShowForm(bool clickable)
        {

            // A call after setup returns true at once. The Synchronized attribute locks this
            // instance for the whole call, Application.Run included, so a concurrent caller waits
            // until the message loop ends.
            if (this.Init)
                return true;


            {
                // The explorer is fetched once; if Outlook has none open, the call returns false
                // and can be retried.
                if (this.currentExplorer == null)
                    this.currentExplorer = outlookApp.ActiveExplorer();
                if (this.currentExplorer == null)
                {
                    Logger.Log("CurrentExplorer is null");
                    return false;
                }

                this.CreationInProcess = true;

                if (!EventsRegistered)
                {
                    EventsRegistered = true;
                }

                #region Form and handles
                // The form is built once and reused across retries; its loader indicator and
                // clickability are set before the window handles are checked.
                if (this.navForm == null)
                    this.navForm = new NavigationForm(this.HostController);
                this.navForm.LoaderActive = true;
                this.navForm.Clickable = clickable;

                // LoadWindowHandles before ShowPanel, to make sure there IS a Outlook-window to parent the Panel to
                if (!LoadWindowHandles())
                {
                    this.CreationInProcess = false;
                    Logger.Log("LoadWindowHandles");
                    return false;
                }

                //Needed for Win7/VistaFix
                while (!ResizeOutlookComponents(Rectangle.Empty))
                {
                    System.Threading.Thread.Sleep(500);
                }

                // Reached only after ResizeOutlookComponents has returned true, meaning the scroll
                // container's top is not at client Y 0; the loop above retries every 500 ms with
                // no limit.
                this.navForm.ShowPanel();

                // Uses the yPositionScrollPane and scrollContainerRect that the resize call above
                // measured.
                this.RepositionNavigationForm();


                #region Capture the Window and internaly force a reparent event --> SOLVES much PROBLEMS!
                // Needs the nonzero MainWindowHandle from LoadWindowHandles; afterwards the
                // panel's parent is the Outlook main window.
                SafeNativeMethods.SetParent(this.navForm.GetPanelHandle(), MainWindowHandle);

                #endregion


                #region Register OLE Drag Drop
                // Registers the form's drop target for the panel window, so that OLE drag and drop
                // over the panel is routed to the form.
                SafeNativeMethods.RegisterDragDrop(this.navForm.GetPanelHandle(), this.navForm.GetDropTarget());
                #endregion

                // With SWP_NOSIZE and SWP_NOMOVE only the Z order changes, and the panel goes to
                // the bottom among its sibling windows.
                SafeNativeMethods.SetWindowPos(this.navForm.GetPanelHandle(), SafeNativeMethods.HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);

				// Set before Application.Run, because Run does not return while the panel is open;
				// throttled adjustments take effect only from here on.
				Init = true;
                this.CreationInProcess = false;

                // Application.Run shows the form and runs its message loop on this thread until
                // the form closes, so ShowForm returns true only then.
                Application.Run(this.navForm); //Run to give message pump

                #endregion

            }
            return true;
        }

        /// <summary>
        /// FindOutlookMainWindow
        /// </summary>
        /// <returns></returns>
        public static IntPtr FindOutlookMainWindow()
        {
            // Walks every top-level window of class rctrl_renwnd32, each search continuing after
            // the previous match, and returns the first one owned by this process that has a child
            // grid window.
            Process proc = Process.GetCurrentProcess();
            IntPtr ptrWndRenew = IntPtr.Zero;
            uint pid = 0;

            while ((ptrWndRenew = SafeNativeMethods.FindWindowEx(IntPtr.Zero, ptrWndRenew, "rctrl_renwnd32", null)) != IntPtr.Zero)
            {
                SafeNativeMethods.GetWindowThreadProcessId(ptrWndRenew, out pid);
                if (pid == proc.Id)
                {
                    string gridName = null;
                    // The grid class depends on OutlookVersion; for any other version gridName
                    // stays null, FindWindowEx then matches any child, and the first own-process
                    // window with a child is returned.
                    if (OutlookInfo.OutlookVersion == 14)
                    {
                        gridName = "SUPERGRID";
                    }
                    else if (OutlookInfo.OutlookVersion == 15)
                    {
                        gridName = "OutlookGrid";
                    }
                    IntPtr ptrNetUIWndHWND = SafeNativeMethods.FindWindowEx(ptrWndRenew, IntPtr.Zero, gridName, null);
                    if (ptrNetUIWndHWND != IntPtr.Zero)
                        return ptrWndRenew;
                }
            }
            // Zero when no window qualifies; LoadWindowHandles keeps polling in that case.
            return IntPtr.Zero;
        }

        /// <summary>
        /// AdjustFormAfterChange
        /// </summary>
        private void AdjustFormAfterChange()
        {
            // ignore all other changes from outlook when the form is still under constructions
            if (!this.Init)
                return;
            Logger.Log("AdjustFormAfterChange", LogLevel.verbose);

            // Runs as the throttled subscriber: it re-measures and shifts the scroll container,
            // then moves the panel to the possibly updated yPositionScrollPane. Calls made before
            // Init are dropped, not queued.
            this.ResizeOutlookComponents(Rectangle.Empty);

            this.RepositionNavigationForm();

        }

        /// <summary>
        /// ResizeOutlookComponents
        /// </summary>
        /// <returns></returns>
        private bool ResizeOutlookComponents(Rectangle fromRect)
        {
            Logger.Log("ResizeOutlookComponents", LogLevel.verbose);

            // A non-empty rectangle is taken as the container's screen rectangle; every caller
            // shown here passes Rectangle.Empty, so the live window rectangle is read.
            if (!fromRect.IsEmpty)
            {
                this.scrollContainerRect = fromRect;
            }
            else
            {
                this.scrollContainerRect = SafeNativeMethods.GetWindowRectange(this.scrollContainer);
            }

            Point topLeftCorner = new Point(this.scrollContainerRect.Left, this.scrollContainerRect.Top);
            // Maps the screen corner into the main window's client coordinates. A Y of 0 makes the
            // method report failure without moving anything, and ShowForm retries in that case.
            SafeNativeMethods.MapWindowPoints(IntPtr.Zero, this.MainWindowHandle, ref topLeftCorner, 1);

            Logger.Log("yPosScrollPane = " + this.yPositionScrollPane, LogLevel.verbose);

            if (topLeftCorner.Y == 0)
            {
                return false;
            }

            int newHeight;
            int newY;

            // Before measurement the container is always shifted: a top Y of 146 and a height of
            // 600 give newY 186 and newHeight 560.
            if (this.yPositionScrollPane == 0)
            {
                newHeight = scrollContainerRect.Height - NAV_FORM_HEIGHT;
                newY = topLeftCorner.Y + NAV_FORM_HEIGHT;
            }
            else
            {
                Logger.Log("topLefCorner = " + topLeftCorner.ToString(), LogLevel.verbose);

                // If the container top still sits at the panel position or at its related
                // maximized or minimized value, it has been laid out again at full size and is
                // shortened; otherwise it is already shifted and keeps its height. With
                // yPositionScrollPane 146 and a container at 186 that is 560 high, neither test
                // matches, so the height stays 560 and newY is again 186.
                if (topLeftCorner.Y == yPositionScrollPane || topLeftCorner.Y == GetRelatedHeight(yPositionScrollPane))
                {
                    newHeight = scrollContainerRect.Height - NAV_FORM_HEIGHT;
                }
                else
                {
                    newHeight = scrollContainerRect.Height;
                }

                Logger.Log("newHeight = " + newHeight, LogLevel.verbose);

                // The new top always follows the panel position rather than the measured corner,
                // so the strip is created again after a ribbon or window change.
                newY = yPositionScrollPane + NAV_FORM_HEIGHT;
            }

            Logger.Log("newY = " + newY, LogLevel.verbose);

            SafeNativeMethods.WINDOWPLACEMENT placementMainWindow = SafeNativeMethods.GetPlacement(this.MainWindowHandle);

            // Runs once: the first measured top becomes the panel position and the ribbon
            // subclasser's LastHeight, and the four static heights are rebuilt from it.
            if (firstRibbonDetection)
            {
                Logger.Log("firstRibbon, topLeftCorner = " + topLeftCorner.ToString(), LogLevel.verbose);
                this.yPositionScrollPane = topLeftCorner.Y;

                firstRibbonDetection = false;
                subclassedRibbonBar.LastHeight = this.yPositionScrollPane;

                int expandedExtraHeight = 0;

                // This is the difference between the expanded and collapsed values computed below;
                // for other versions it stays 0, so both values are equal.
                if (OutlookInfo.OutlookVersion == 14)
                {
                    expandedExtraHeight = 88;
                }
                else if (OutlookInfo.OutlookVersion == 15)
                {
                    expandedExtraHeight = 86;
                }


                // A top below 100 is treated as a collapsed or hidden ribbon, and the expanded
                // values are derived upward from it. For OutlookVersion 15 with a top of 24, which
                // equals Outlook2013RibbonHiddenWindowHeight, adjust is 37, so the collapsed
                // values become 61 and the expanded ones 147.
                if (this.yPositionScrollPane < 100)
                {
                    int adjust = 0;

                    if (this.yPositionScrollPane == Outlook2013RibbonHiddenWindowHeight)
                    {
                        adjust = 37;
                    }

                    this.ribbonCollapsed = true;

                    // Both branches assign the same base values and differ only for OutlookVersion
                    // 14: the measured window state keeps the base, and the maximized value ends
                    // up 4 above the minimized one.
                    if (placementMainWindow.showCmd == SafeNativeMethods.ShowWindowCommands.Maximize)
                    {
                        // determined by trial and error

                        OutlookRibbonCollapsedWindowMaximizedHeight = this.yPositionScrollPane + adjust;
                        OutlookRibbonCollapsedWindowMinimizedHeight = this.yPositionScrollPane + adjust;

                        OutlookRibbonExpandedWindowMaximizedHeight = this.yPositionScrollPane + expandedExtraHeight + adjust;
                        OutlookRibbonExpandedWindowMinimizedHeight = this.yPositionScrollPane + expandedExtraHeight + adjust;

                        if (OutlookInfo.OutlookVersion == 14)
                        {
                            OutlookRibbonCollapsedWindowMinimizedHeight -= 4;
                            OutlookRibbonExpandedWindowMinimizedHeight -= 4;
                        }

                    }
                    else
                    {
                        OutlookRibbonCollapsedWindowMaximizedHeight = this.yPositionScrollPane + adjust;
                        OutlookRibbonCollapsedWindowMinimizedHeight = this.yPositionScrollPane + adjust;

                        OutlookRibbonExpandedWindowMaximizedHeight = this.yPositionScrollPane + expandedExtraHeight + adjust;
                        OutlookRibbonExpandedWindowMinimizedHeight = this.yPositionScrollPane + expandedExtraHeight + adjust;

                        if (OutlookInfo.OutlookVersion == 14)
                        {
                            OutlookRibbonCollapsedWindowMaximizedHeight += 4;
                            OutlookRibbonExpandedWindowMaximizedHeight += 4;
                        }
                    }
                }
                else
                {
                    // Otherwise the top is taken as an expanded ribbon, and the collapsed values
                    // are derived downward. For OutlookVersion 14, a maximized window and a top of
                    // 146 (extra 88), this gives collapsed 58 and 54 and expanded 146 and 142 for
                    // maximized and minimized, matching the defaults.
                    if (placementMainWindow.showCmd == SafeNativeMethods.ShowWindowCommands.Maximize)
                    {
                        // determined by trial and error
                        OutlookRibbonCollapsedWindowMaximizedHeight = this.yPositionScrollPane - expandedExtraHeight;
                        OutlookRibbonCollapsedWindowMinimizedHeight = this.yPositionScrollPane - expandedExtraHeight;

                        OutlookRibbonExpandedWindowMaximizedHeight = this.yPositionScrollPane;
                        OutlookRibbonExpandedWindowMinimizedHeight = this.yPositionScrollPane;

                        if (OutlookInfo.OutlookVersion == 14)
                        {
                            OutlookRibbonCollapsedWindowMinimizedHeight -= 4;
                            OutlookRibbonExpandedWindowMinimizedHeight -= 4;
                        }

                    }
                    else
                    {
                        OutlookRibbonCollapsedWindowMaximizedHeight = this.yPositionScrollPane - expandedExtraHeight;
                        OutlookRibbonCollapsedWindowMinimizedHeight = this.yPositionScrollPane - expandedExtraHeight;

                        OutlookRibbonExpandedWindowMaximizedHeight = this.yPositionScrollPane;
                        OutlookRibbonExpandedWindowMinimizedHeight = this.yPositionScrollPane;

                        if (OutlookInfo.OutlookVersion == 14)
                        {
                            OutlookRibbonCollapsedWindowMaximizedHeight += 4;
                            OutlookRibbonExpandedWindowMaximizedHeight += 4;
                        }
                    }
                }

                Logger.Log("OutlookRibbonCollapsedWindowMaximizedHeight: " + OutlookRibbonCollapsedWindowMaximizedHeight, LogLevel.verbose);
                Logger.Log("OutlookRibbonCollapsedWindowMinimizedHeight: " + OutlookRibbonCollapsedWindowMinimizedHeight, LogLevel.verbose);
                Logger.Log("OutlookRibbonExpandedWindowMaximizedHeight: " + OutlookRibbonExpandedWindowMaximizedHeight, LogLevel.verbose);
                Logger.Log("OutlookRibbonExpandedWindowMinimizedHeight: " + OutlookRibbonExpandedWindowMinimizedHeight, LogLevel.verbose);
            }

            Logger.Log("SettingPos (" + topLeftCorner.X +", "+ newY +")", LogLevel.verbose);
            // The container keeps the mapped X and its width, and its Z order is unchanged.
            SafeNativeMethods.SetWindowPos(scrollContainer, IntPtr.Zero, topLeftCorner.X, newY, scrollContainerRect.Width, newHeight, SWP_NOZORDER);


            return true;
        }

        /// <summary>
        /// Returns the value of the same ribbon state for the other window state, or -1 when the
        /// input matches none of the four. The checks run in order, so when stored values coincide
        /// the first matching pair decides.
        /// </summary>
        public static int GetRelatedHeight(int i)
        {
            if (i == OutlookRibbonCollapsedWindowMinimizedHeight)
            {
                return OutlookRibbonCollapsedWindowMaximizedHeight;
            }
            if (i == OutlookRibbonCollapsedWindowMaximizedHeight)
            {
                return OutlookRibbonCollapsedWindowMinimizedHeight;
            }
            if (i == OutlookRibbonExpandedWindowMaximizedHeight)
            {
                return OutlookRibbonExpandedWindowMinimizedHeight;
            }
            if (i == OutlookRibbonExpandedWindowMinimizedHeight)
            {
                return OutlookRibbonExpandedWindowMaximizedHeight;
            }

            return -1;
        }

        /// <summary>
        /// Places the navigation panel at the current scroll pane position, spanning the scroll container's width.
        /// </summary>
        private void RepositionNavigationForm()
        {
            Logger.Log("RepositionNavigationForm (0, " + this.yPositionScrollPane + ")", LogLevel.verbose);

            int x = 0;
            // The panel spans from x 0 across the container width at the panel position, for
            // example (0, 146, width, 40).
            int y = this.yPositionScrollPane;
            int width = scrollContainerRect.Width;
            int height = NAV_FORM_HEIGHT;

            // Called directly when already on the panel's thread, otherwise marshalled through
            // InvokeOnPanel, because AdjustFormAfterChange can arrive from the throttle callback
            // on another thread.
            if (!this.navForm.InvokeOnPanelRequired())
            {
                this.navForm.SetPanelBounds(x, y, width, height);
            }
            else
            {
                this.navForm.InvokeOnPanel(new NavigationForm.InvokeSetBounds(navForm.SetPanelBounds), new object[] { x, y, width, height }); 
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Write-only forwarders to the form; values set before ShowForm has created it are
        /// dropped.
        /// </summary>
        public bool VelvetoActive
        {
            set
            {
                if (navForm != null)
                {
                    navForm.VelvetoActive = value;
                }
            }
        }

        public int NewNotifications
        {
            set
            {
                if (navForm != null)
                {
                    navForm.NewNotifications = value;
                }
            }
        }

        public bool LoaderActive
        {
            set
            {
                if (navForm != null)
                {
                    navForm.LoaderActive = value;
                }
            }
        }

        #endregion

    }
}
