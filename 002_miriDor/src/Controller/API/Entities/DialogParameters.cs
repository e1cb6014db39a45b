/*
 * Holds the settings for opening a dialog: its size, title, resizable flag, HTML file, JavaScript
 * values for start and close, and a browser id. The same instance raises OnClose when FireOnClose
 * is called, and raises OnResize after ResizeBy changes the stored size.
 */
using CefGlue;
using System;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class DialogParameters : PlainObject, INativeHandler
    {
        public event EventHandler OnClose;
        public event EventHandler<ResizeEventArgs> OnResize;
        public int width { get; set; }
        public int height { get; set; }
        public String title { get; set; }
        public bool resizable { get; set; }
        public String htmlFile { get; set; }
        public CefV8Value initParameter { get; set; }
        public CefV8Value closeCallback { get; set; }
        public IJavascriptExecutable closeCallbackNative { get; set; }

        public void FireOnClose()
        {
            // Copying the event to a local means a handler removed between the check and the call
            // cannot cause a null call. The event args passed are null.
            var closeHandler = OnClose;
            if (closeHandler != null)
            {
                closeHandler(this, null);
            }
        }

        public void ResizeBy(int w, int h)
        {
            // Deltas are added without clamping. For example, width 400 with ResizeBy(-50, 20)
            // becomes 350, and the event carries the new totals.
            this.width += w;
            this.height += h;
            // OnResize is copied and null-checked, so calling this before any handler
            // subscribes only updates the size.
            var resizeHandler = OnResize;
            if (resizeHandler != null)
            {
                resizeHandler(this, new ResizeEventArgs { Width = this.width, Height = this.height});
            }
        }

        public int browserId { get; set; }
    }

    class ResizeEventArgs : EventArgs
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
