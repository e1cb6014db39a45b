// Stand-in for Office core (Microsoft.Office.Core, office.dll): the ribbon interfaces an add-in
// implements (IRibbonExtensibility) and gets from the host (IRibbonControl, IRibbonUI). The host
// program that plays Outlook implements the latter.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    /// <summary>Implemented by the add-in: the ribbon XML (customUI) for a ribbon id.</summary>
    [Guid("000C0396-0000-0000-C000-000000000046")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>The control a ribbon callback is made for.</summary>
    [Guid("000C0395-0000-0000-C000-000000000046")]
    public interface IRibbonControl
    {
        string Id { get; }

        /// <summary>The window the ribbon belongs to (Explorer or Inspector).</summary>
        object Context { get; }

        string Tag { get; }
    }

    /// <summary>Given to the customUI's onLoad callback; invalidating makes the host ask the callbacks again.</summary>
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        void Invalidate();

        void InvalidateControl(string ControlID);
    }

    public enum RibbonControlSize
    {
        RibbonControlSizeRegular = 0,
        RibbonControlSizeLarge = 1
    }
}
