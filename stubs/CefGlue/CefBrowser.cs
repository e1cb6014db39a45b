// Stand-in for CefGlue's CefBrowser and CefFrame (CefGlue.dll). A browser has one frame and at most one
// live page (V8 context). Loading, script runs and JavaScript posted by ExecuteJavaScript all happen on
// the CEF UI thread (JsThread).
using System;
using System.Threading;
using CefGlue.WebBrowser;
using CefGlue.Windows.Forms;

namespace CefGlue
{
    public sealed class CefBrowser
    {
        private static int lastIdentifier;

        private readonly CefWebBrowser owner;
        internal readonly CefFrame MainFrame;
        internal readonly CefWebClient Client;
        internal CefV8Context Context;
        internal string Url;
        internal bool IsClosed;

        internal CefBrowser(CefWebBrowser owner)
        {
            this.owner = owner;
            Identifier = Interlocked.Increment(ref lastIdentifier);
            MainFrame = new CefFrame(this);
            Client = CefWebClientFactory.Default.Create(new CefWebBrowserCore(this));
        }

        /// <summary>Unique and non-zero.</summary>
        public int Identifier { get; private set; }

        /// <summary>Closes the browser: its page ends and it loads nothing more.</summary>
        public void Close()
        {
            IsClosed = true;
            if (Context != null)
                Context.Invalidate();
        }

        public void ShowDevTools()
        {
            Cef.WriteConsole("WARNING", "Developer tools are not available: there is no renderer in this stand-in.", Url, 0);
        }

        /// <summary>Loads url in place of the current page (CEF UI thread only).</summary>
        internal void Load(string url)
        {
            if (IsClosed)
                return;
            if (Context != null)
                Context.Invalidate();
            Context = null;
            Url = Page.ToUrl(url);
            if (Page.Load(this, Url) && owner != null)
                owner.RaiseDocumentCompleted();
        }
    }

    public sealed class CefFrame
    {
        private readonly CefBrowser browser;

        internal CefFrame(CefBrowser browser)
        {
            this.browser = browser;
        }

        /// <summary>Runs the code later on the CEF UI thread in the page then shown; script errors go to the console log.</summary>
        public void ExecuteJavaScript(string jsCode, string scriptUrl, int startLine)
        {
            JsThread.Post(() =>
            {
                var ctx = browser.Context;
                if (ctx != null)
                    ctx.RunScript(jsCode, string.IsNullOrEmpty(scriptUrl) ? browser.Url : scriptUrl, startLine);
            });
        }

        public string GetURL()
        {
            return browser.Url;
        }
    }
}
