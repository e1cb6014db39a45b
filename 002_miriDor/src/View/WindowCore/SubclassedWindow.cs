/*
 * Listens to the native messages of the window it is attached to and turns selected ones into .NET
 * events. WndProc handles each message in three stages: an optional lookup that learns a
 * registered message id by name, checks that run before the default handler (sizing start,
 * airspace notification, mouse down), and checks that run after base.WndProc (mouse up, size,
 * move, destroy, show, redraw, paint, close, maximize, minimize, sizing end). Each stage catches
 * and logs its own exceptions, so a failing subscriber does not stop the default handling. The
 * small EventArgs classes at the end carry the data some events pass under the plain EventHandler
 * signature, so subscribers cast the args to read it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.View.WindowCore
{
    /// <summary>
    /// Receives messages only once a handle is assigned to it through NativeWindow; the constructor
    /// assigns none, so no event fires before that.
    /// </summary>
    sealed class SubclassedWindow : NativeWindow
    {
        public event EventHandler SizeChanged;
        public event EventHandler WindowDestroyed;
        public event EventHandler WindowShow;
        public event EventHandler SetRedraw;
        public event EventHandler PaintWindow;
        public event EventHandler WindowMaximized;
        public event EventHandler WindowMinimized;
        public event EventHandler SizingStarted;
        public event EventHandler SizingEnded;
        public event EventHandler Move;
        public event EventHandler Close;
        public event EventHandler MouseDown;
        public event EventHandler MouseUp;
        public event EventHandler AirSpaceNotification;

        /// <summary>
        /// Set once in the constructor from OutlookInfo.OutlookVersion being 15; together with
        /// lookForAirspaceMessage it gates the name lookup in WndProc.
        /// </summary>
        bool isOutlook2013;
        bool lookForAirspaceMessage;
        /// <summary>
        /// Zero until a message whose registered name equals "AirSpace::Notification" is seen; once
        /// set, the per-message name lookup stops and incoming message numbers are compared with
        /// this id directly.
        /// </summary>
        int airspaceMessageId;

        public SubclassedWindow(bool lookForAirspaceMessage = false)
        {

            isOutlook2013 = OutlookIntegration.OutlookInfo.OutlookVersion == 15;
            this.lookForAirspaceMessage = lookForAirspaceMessage;
        }

        int lastOp;
        

        protected override void WndProc(ref Message m)
        {
            // Until the id is learned, every message costs one native name lookup; once
            // airspaceMessageId is nonzero this block is skipped for good.
            if (isOutlook2013 && lookForAirspaceMessage && airspaceMessageId == 0)
            {
                try
                {
                    String messageName = GetClipboardFormatName((uint)m.Msg);
                    if (messageName != null && messageName.Equals("AirSpace::Notification"))
                    {
                        airspaceMessageId = m.Msg;
                    }
                }
                catch (Exception ex)
                {
                    miriDor.Utilities.Logging.Logger.LogWithException("Error in SubclassedWindows @ Airspace Notif!", ex, LogLevel.enduser, Severity.error);
                }
            }
            try
            {
                // 274 is the same number as the 0x0112 tested after base.WndProc, so one such
                // message raises SizingStarted here, before default processing, and SizingEnded
                // after that processing returns. WParam is cut to 32 bits and compared with eight
                // codes, each mapped to the edge or corner being dragged; any other value does
                // nothing here.
                if (m.Msg == 274)
                {
                    if (m.WParam != IntPtr.Zero)
                    {
                        switch ((int)m.WParam.ToInt64())
                        {
                            case 61441:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.Left);
                                break;
                            case 61442:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.Right);
                                break;
                            case 61443:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.Top);
                                break;
                            case 61444:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.LeftTopEdge);
                                break;
                            case 61445:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.RightTopEdge);
                                break;
                            case 61446:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.Bottom);
                                break;
                            case 61447:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.LeftBottomEdge);
                                break;
                            case 61448:
                                OnSizingStarted(SizingEventArgs.SizingAnchor.RightBottomEdge);
                                break;
                        }
                    }
                }
                else
                {
                    // Reached only for messages other than 274; the nonzero check keeps a message
                    // numbered 0 from matching while no id has been learned.
                    if (airspaceMessageId != 0 && m.Msg == airspaceMessageId)
                    {
                        OnAirspaceNotification();
                    }
                    else
                    {
                        // Raised before base.WndProc so subscribers see the press before the
                        // default handler acts on it.
                        if (m.Msg == 0xA1)
                        {
                            OnMouseDown();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                miriDor.Utilities.Logging.Logger.LogWithException("Error in SubclassedWindows before base.WndProc!", ex, LogLevel.enduser, Severity.error);
            }
            // Runs between the two stages no matter what the first stage did, since its exceptions
            // are caught above.
            base.WndProc(ref m);

            try
            {
                // This and the following messages are raised after default processing, so handlers
                // see the window state that processing produced.
                if (m.Msg == 0x0202)
                {
                    OnMouseUp();
                }
                else
                {
                    if (m.Msg == 0x5)
                    {
                        OnSizeChanged();
                    }
                    else
                    {
                        if (m.Msg == 0x3)
                        {
                            // LParam packs x in its low 16 bits and y in its high 16; the short
                            // casts sign-extend each half. Example: position 0xFFF60014 gives x =
                            // 0x0014 = 20 and, after the shift, y = (short)0xFFF6 = -10.
                            int position = (int)m.LParam.ToInt64();
                            int x = (short)position;
                            int y = (short)(position >> 16);
                            var args = new WindowMoveEventArgs(x, y);
                            OnMove(args);
                        }
                        else
                        {
                            if (m.Msg == 0x02)
                            {
                                this.OnDestroy();
                            }
                            else
                            {
                                if (m.Msg == 0x22)
                                {
                                    this.OnShow();
                                }
                                else
                                {
                                    if (m.Msg == 0x000B)
                                    {
                                        // A nonzero WParam becomes Redraw true, zero becomes
                                        // false.
                                        this.OnSetRedraw(m.WParam != IntPtr.Zero);
                                    }
                                    else
                                    {
                                        if (m.Msg == 0x000F)
                                        {
                                            this.OnPaint();
                                        }
                                        else
                                        {
                                            if (m.Msg == 0x000010)
                                            {
                                                this.OnClose();
                                            }
                                            else
                                            {
                                                if (m.Msg == 0x0112)
                                                {
                                                    if (m.WParam != IntPtr.Zero)
                                                    {
                                                        // Codes 61490 and 61488 both raise WindowMaximized
                                                        // and 61728 and 61730 both raise WindowMinimized;
                                                        // all four reset lastOp to 0, while 61472 stores
                                                        // itself in lastOp and raises nothing.
                                                        switch ((int)m.WParam.ToInt64())
                                                        {
                                                            case 61472:
                                                                lastOp = 61472;
                                                                break;
                                                            case 61490:
                                                            case 61488:
                                                                this.OnMaximize();
                                                                lastOp = 0;
                                                                break;
                                                            case 61728:
                                                            case 61730:
                                                                this.OnMinimize();
                                                                lastOp = 0;
                                                                break;

                                                        }
                                                        // A second switch so the same message is tested
                                                        // against both groups; its eight codes and anchors
                                                        // match the first stage, so each SizingEnded carries
                                                        // the same anchor as the SizingStarted before it.
                                                        switch ((int)m.WParam.ToInt64())
                                                        {
                                                            case 61441:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.Left);
                                                                break;
                                                            case 61442:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.Right);
                                                                break;
                                                            case 61443:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.Top);
                                                                break;
                                                            case 61444:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.LeftTopEdge);
                                                                break;
                                                            case 61445:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.RightTopEdge);
                                                                break;
                                                            case 61446:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.Bottom);
                                                                break;
                                                            case 61447:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.LeftBottomEdge);
                                                                break;
                                                            case 61448:
                                                                OnSizingEnded(SizingEventArgs.SizingAnchor.RightBottomEdge);
                                                                break;
                                                        }

                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                miriDor.Utilities.Logging.Logger.LogWithException("Error in SubclassedWindows After base.WndProc! ", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// The same 1000 is passed as the buffer length, so the native call writes no more than the
        /// builder's capacity; the text it wrote is returned via ToString.
        /// </summary>
        String GetClipboardFormatName(uint ClipboardFormat)
        {
            var name = new System.Text.StringBuilder(1000);
            SafeNativeMethods.GetClipboardFormatName(ClipboardFormat, name, 1000);
            return name.ToString();
        }

        #region Event Raiser

        /// <summary>
        /// Every raiser follows one pattern: check the delegate for null, then invoke it with this
        /// as sender. Those without their own args type pass null EventArgs, so subscribers must
        /// not dereference them.
        /// </summary>
        void OnSizeChanged()
        {
            if (SizeChanged != null)
                SizeChanged(this, null);
        }

        void OnMouseUp()
        {
            if (MouseUp != null)
                MouseUp(this, null);
        }

        /// <summary>
        /// Public, so code outside WndProc can raise MouseDown as well; OnMaximize, OnMinimize,
        /// OnSizingStarted and OnSizingEnded are public for the same reason.
        /// </summary>
        public void OnMouseDown()
        {
            if (MouseDown != null)
                MouseDown(this, null);
        }

        void OnAirspaceNotification()
        {
            if (AirSpaceNotification != null)
                AirSpaceNotification(this, null);
        }

        void OnClose()
        {
            if (Close != null)
                Close(this, null);
        }

        /// <summary>
        /// The WindowMoveEventArgs travels typed as EventArgs; subscribers cast it to read X and Y.
        /// </summary>
        void OnMove(WindowMoveEventArgs args)
        {
            if (Move != null)
                Move(this, args);
        }
        void OnDestroy()
        {
            if (WindowDestroyed != null)
                WindowDestroyed(this, null);
        }

        void OnShow()
        {
            if (WindowShow != null)
                WindowShow(this, null);
        }

        void OnPaint()
        {
            if (PaintWindow != null)
                PaintWindow(this, null);
        }

        /// <summary>
        /// Wraps the flag in a SetRedrawEventArgs, which subscribers cast to read Redraw.
        /// </summary>
        void OnSetRedraw(bool state)
        {
            if (SetRedraw != null)
                SetRedraw(this, new SetRedrawEventArgs(state));
        }

        public void OnMaximize()
        {
            if (WindowMaximized != null)
                WindowMaximized(this, null);
        }

        public void OnMinimize()
        {
            if (WindowMinimized != null)
                WindowMinimized(this, null);
        }

        /// <summary>
        /// Creates a fresh SizingEventArgs per call, so each subscriber list sees one anchor value
        /// per raise.
        /// </summary>
        public void OnSizingStarted(SizingEventArgs.SizingAnchor anchor)
        {
            if (SizingStarted != null)
                SizingStarted(this, new SizingEventArgs(anchor));
        }
        
        public void OnSizingEnded(SizingEventArgs.SizingAnchor anchor)
        {
            if (SizingEnded != null)
                SizingEnded(this, new SizingEventArgs(anchor));
        }
        #endregion

    }

    class WindowPositionChangedEventArgs : EventArgs
    {
        public System.Drawing.Rectangle NewWindowPosition { get; set; }

        public WindowPositionChangedEventArgs(Rectangle rect)
        {
            NewWindowPosition = rect;
        }
    }

    /// <summary>
    /// Holds the signed coordinates WndProc decodes from the move message's LParam.
    /// </summary>
    class WindowMoveEventArgs : EventArgs
    {
        public int X { get; set; }
        public int Y { get; set; }

        public WindowMoveEventArgs(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    class SetRedrawEventArgs : EventArgs
    {
        public bool Redraw { get; set; }

        public SetRedrawEventArgs(bool state)
        {
            Redraw = state;
        }
    }

    class SizingEventArgs : EventArgs
    {
        /// <summary>
        /// Names the edge or corner being dragged; WndProc maps each code to a member explicitly,
        /// so the declaration order here does not follow the numeric codes.
        /// </summary>
        public enum SizingAnchor
        {
            Left, Right, Top, Bottom, LeftTopEdge, LeftBottomEdge, RightTopEdge, RightBottomEdge
        }

        public SizingAnchor Anchor { get; set; }

        public SizingEventArgs(SizingAnchor a)
        {
            Anchor = a;
        }

    }

}
