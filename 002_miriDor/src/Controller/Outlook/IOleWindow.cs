using System;
using System.Runtime.InteropServices;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// COM IOleWindow: gives the window handle of an Outlook inspector or explorer.
    /// </summary>
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleWindow
    {
        void GetWindow(ref IntPtr phwnd);
    }
}
