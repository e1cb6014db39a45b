using System;
using System.Windows.Forms;
using miriDor.Utilities.Logging;
using miriDor.View.OutlookIntegration;

namespace miriDor.View.WindowCore
{
    /// <summary>
    /// Subclasses Outlook's ribbon dock ("MsoDockTop") and reports when the ribbon is expanded,
    /// collapsed or (Outlook 2013) hidden, judged from the dock's height on WM_SIZE: 100 or more
    /// is expanded, the hidden height or less is hidden, anything between is collapsed - the same
    /// rule NavigationControl applies to the pane below the ribbon.
    /// </summary>
    sealed class SubclassedRibbonBar : NativeWindow
    {
        private const int WM_SIZE = 0x0005;
        private const int ExpandedMinimumHeight = 100;

        private enum RibbonState
        {
            Expanded,
            Collapsed,
            Hidden
        }

        public event EventHandler RibbonCollapsed;
        public event EventHandler RibbonExpanded;
        public event EventHandler RibbonHidden;

        /// <summary>
        /// Height of the ribbon the last change was judged against; NavigationControl sets it once
        /// it has measured the layout. Zero until then, and sizes are only recorded.
        /// </summary>
        public int LastHeight { get; set; }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            // Listeners' errors are logged so nothing reaches the native message loop.
            try
            {
                if (m.Msg == WM_SIZE)
                {
                    // The new client height is the high word of lParam.
                    OnHeightChanged((int)((m.LParam.ToInt64() >> 16) & 0xFFFF));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error in SubclassedRibbonBar after base.WndProc!", ex, LogLevel.enduser, Severity.error);
            }
        }

        private void OnHeightChanged(int height)
        {
            if (LastHeight == 0)
            {
                LastHeight = height;
                return;
            }

            RibbonState oldState = GetState(LastHeight);
            RibbonState newState = GetState(height);
            LastHeight = height;
            if (oldState == newState)
            {
                return;
            }

            EventHandler handler;
            switch (newState)
            {
                case RibbonState.Expanded:
                    handler = RibbonExpanded;
                    break;
                case RibbonState.Hidden:
                    handler = RibbonHidden;
                    break;
                default:
                    handler = RibbonCollapsed;
                    break;
            }
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static RibbonState GetState(int height)
        {
            if (height >= ExpandedMinimumHeight)
            {
                return RibbonState.Expanded;
            }
            if (height <= NavigationControl.Outlook2013RibbonHiddenWindowHeight)
            {
                return RibbonState.Hidden;
            }
            return RibbonState.Collapsed;
        }
    }
}
