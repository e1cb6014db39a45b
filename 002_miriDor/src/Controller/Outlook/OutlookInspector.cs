/*
 * Wraps either an Outlook inspector window or an explorer's inline response behind one object. The
 * inspector is used when present, and otherwise the explorer's active inline response supplies the
 * editor and current item. It hooks the matching close event and, on close, unhooks, raises
 * OnClose and publishes an InspectorClose event carrying the id. Window handles come from the
 * IOleWindow interface followed by native child-window searches. The first handle found is cached,
 * and in the explorer case the explorer's own window is kept separately and returned by
 * GetWin32Window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook
{
    class OutlookInspector
    {
        public string InspectorId { get; set; }

        public Controller.API.Entities.ProgressHandler ProgressHandler { get; set; }

        public object WordEditor
        {
            get
            {
                if (InspectorInstance != null)
                    return InspectorInstance.WordEditor;
                return ExplorerInstance.ActiveInlineResponseWordEditor;
            }
        }

        public object CurrentItem
        {
            get
            {
                if (InspectorInstance != null)
                    return InspectorInstance.CurrentItem;
                return ExplorerInstance.ActiveInlineResponse;
            }
        }

        public Microsoft.Office.Interop.Outlook.Inspector InspectorInstance { get; private set; }
        public Microsoft.Office.Interop.Outlook.Explorer ExplorerInstance { get; private set; }

        public event EventHandler OnClose;

        private IEventPublisher eventPublisher;

        /// <summary>
        /// Only one of InspectorInstance and ExplorerInstance is set; other members choose by
        /// testing InspectorInstance for null.
        /// </summary>
        public OutlookInspector(string id, Microsoft.Office.Interop.Outlook.Inspector inspector, IEventPublisher publisher)
        {
            InspectorId = id;
            InspectorInstance = inspector;
            eventPublisher = publisher;
            ((InspectorEvents_10_Event)inspector).Close += Inspector_Close;
        }

        public OutlookInspector(string id, Microsoft.Office.Interop.Outlook.Explorer explorer, IEventPublisher publisher)
        {
            InspectorId = id;
            ExplorerInstance = explorer;
            eventPublisher = publisher;
            ((ExplorerEvents_10_Event)explorer).InlineResponseClose += Inspector_Close;
        }

        /// <summary>
        /// The window or inline response closed: unhooks from it, tells the owner (OnClose) and the
        /// apps (InspectorClose event with the inspector id).
        /// </summary>
        private void Inspector_Close()
        {
            // Removes the same event that the matching constructor subscribed.
            if (InspectorInstance != null)
                ((InspectorEvents_10_Event)InspectorInstance).Close -= Inspector_Close;
            else
                ((ExplorerEvents_10_Event)ExplorerInstance).InlineResponseClose -= Inspector_Close;

            if (OnClose != null)
                OnClose(this, EventArgs.Empty);

            // The published event's only argument is the inspector id.
            eventPublisher.RaiseEvent(new InspectorCloseEvent() { EventArguments = new SimpleEventArguments() { Arguments = new object[] { InspectorId } } });
        }

        /// <summary>
        /// Gets the Subject field handle.
        /// </summary>
        public IntPtr GetSubjectFieldHandle()
        {
            // Walks down two nested AfxWndW windows to a dialog-class window, finds the control
            // labelled "S&ubject", then takes the first RichEdit20WPT child that follows it.
            IntPtr hwndHandle = GetHandle();
            IntPtr hwnd = SafeNativeMethods.FindWindowEx(hwndHandle, IntPtr.Zero, "AfxWndW", null);
            hwnd = SafeNativeMethods.FindWindowEx(hwnd, IntPtr.Zero, "AfxWndW", null);
            hwnd = SafeNativeMethods.FindWindowEx(hwnd, IntPtr.Zero, "#32770", null);
            IntPtr hwnd1 = SafeNativeMethods.FindWindowEx(hwnd, IntPtr.Zero, null, "S&ubject");
            hwnd = SafeNativeMethods.FindWindowEx(hwnd, hwnd1, "RichEdit20WPT", null);
            return hwnd;
        }

        private IntPtr hwndHandle;
        private IntPtr hwndExplorer;

        public IntPtr GetHandle()
        {
            // A cached nonzero handle is returned; zero means not yet found, so a lookup that gave
            // zero is tried again on the next call.
            if(hwndHandle != IntPtr.Zero)
                return hwndHandle;
            var iidIOLEWindow = new Guid(Settings.Constants.IOleWindowGuid);
            var hwnd = IntPtr.Zero;
            var itemPtr = IntPtr.Zero;
            if (InspectorInstance != null)
                itemPtr = Marshal.GetIUnknownForObject(InspectorInstance);
            else
            {
                itemPtr = Marshal.GetIUnknownForObject(ExplorerInstance);
            }
            IntPtr unknownPtrIface;
            // Asks the wrapped COM object for IOleWindow, whose GetWindow supplies the native
            // handle.
            Marshal.QueryInterface(itemPtr, ref iidIOLEWindow, out unknownPtrIface);
            var ioleWindow = (IOleWindow)Marshal.GetTypedObjectForIUnknown(unknownPtrIface, typeof(IOleWindow));
            if (ioleWindow == null)
            {
                Console.WriteLine(@"Failure trying to get the IOleWindow interface");
            }
            else
            {
                try
                {
                    ioleWindow.GetWindow(ref hwnd);
                }
                catch (COMException e)
                {
                    Console.WriteLine(@"COMError calling IOleWindow.GetWindow HRESULT " + e.ErrorCode);
                }
                finally
                {
                    // Releases the typed wrapper and both raw interface pointers taken above.
                    Marshal.ReleaseComObject(ioleWindow);
                    Marshal.Release(unknownPtrIface);
                    Marshal.Release(itemPtr);
                }
            }
            // For an inspector, the cached handle is its window. For an explorer, it is the child
            // of class rctrl_renwnd32, while hwndExplorer keeps the explorer window itself.
            if (InspectorInstance != null)
                hwndHandle = hwnd;
            else
            {
                hwndExplorer = hwnd;
                hwndHandle = SafeNativeMethods.FindWindowEx(hwnd, IntPtr.Zero, "rctrl_renwnd32", null);
            }
            return hwndHandle;
        }

        public IWin32Window GetWin32Window()
        {
            if (InspectorInstance != null)
                return new InspectorWin32Window() { Handle = GetHandle() };
            if (hwndExplorer == IntPtr.Zero)
                GetHandle();  // Necessary to generate hwndExplorer
            return new InspectorWin32Window() { Handle = hwndExplorer };
        }
    }

    /// <summary>
    /// Minimal IWin32Window that only carries a native handle.
    /// </summary>
    class InspectorWin32Window : IWin32Window
    {
        public IntPtr Handle { get; set; }
    }

    /// <summary>
    /// The attribute ties this class to the InspectorClose event type used by the publisher.
    /// </summary>
    [EventFor(EventType.InspectorClose)]
    class InspectorCloseEvent : AbstractEvent
    {
        public override IEventArguments EventArguments { get; set; }
    }
}
