/*
 * Turns OLE drag callbacks into calls on the navigation form. OleDragEnter asks panel_DragEnter
 * for an effect once, OleDragOver keeps reporting that stored effect, and OleDrop clears it before
 * handing the data to panel_DragDrop. Form must be set before a drag arrives.
 */
using System.Windows.Forms;
using miriDor.Utilities;

namespace miriDor.View.OutlookIntegration
{
    /// <summary>
    /// OLE drop target of the navigation strip: OLE drags over the strip go to the form's
    /// drag handlers, the entered effect is kept for the whole drag.
    /// </summary>
    class LocalDropTarget : SafeNativeMethods.IOleDropTarget
    {
        private const int S_OK = 0;

        private DragDropEffects currentEffect = DragDropEffects.None;

        public NavigationForm Form { get; set; }

        public int OleDragEnter(object pDataObj, int grfKeyState, SafeNativeMethods.POINT pt, ref int pdwEffect)
        {
            DragEventArgs args = new DragEventArgs(new DataObject(pDataObj), grfKeyState, pt.X, pt.Y, (DragDropEffects)pdwEffect, DragDropEffects.None);
            Form.panel_DragEnter(Form, args);
            // The form's choice is stored so that OleDragOver and OleDrop can answer with it
            // without asking the form again.
            currentEffect = args.Effect;
            pdwEffect = (int)currentEffect;
            return S_OK;
        }

        public int OleDragOver(int grfKeyState, SafeNativeMethods.POINT pt, ref int pdwEffect)
        {
            pdwEffect = (int)currentEffect;
            return S_OK;
        }

        public int OleDragLeave()
        {
            currentEffect = DragDropEffects.None;
            return S_OK;
        }

        public int OleDrop(object pDataObj, int grfKeyState, SafeNativeMethods.POINT pt, ref int pdwEffect)
        {
            pdwEffect = (int)currentEffect;
            // Reset before calling the form, so the next drag starts from None even if
            // panel_DragDrop throws.
            currentEffect = DragDropEffects.None;
            Form.panel_DragDrop(Form, new System.Windows.DataObject(pDataObj));
            return S_OK;
        }
    }
}
