// Stand-in for CefGlue.Windows.Forms.CefWebBrowser (CefGlue.dll): a plain WinForms control without
// rendering. When its handle is created it creates its browser on the CEF UI thread, raises
// AfterCreated, then loads the start URL (a file path, or a URL served by a registered scheme handler
// factory) and raises DocumentCompleted once the page's scripts have run.
using System;
using System.Windows.Forms;
using CefGlue.WebBrowser;

namespace CefGlue.Windows.Forms
{
    public class CefWebBrowser : Control
    {
        private string startUrl;
        private CefBrowser browser;

        public event EventHandler<CefAfterCreatedEventArgs> AfterCreated;
        public event EventHandler<CefDocumentCompletedEventArgs> DocumentCompleted;

        public CefWebBrowser(CefBrowserSettings settings, string startUrl)
        {
            this.startUrl = startUrl;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (browser != null)
                return;
            browser = new CefBrowser(this);
            JsThread.Post(() =>
            {
                var afterCreated = AfterCreated;
                if (afterCreated != null)
                    afterCreated(this, new CefAfterCreatedEventArgs(browser));
                browser.Load(startUrl);
            });
        }

        internal void RaiseDocumentCompleted()
        {
            var documentCompleted = DocumentCompleted;
            if (documentCompleted != null)
                documentCompleted(this, new CefDocumentCompletedEventArgs());
        }

        public void LoadUrl(string url)
        {
            if (browser == null)
            {
                startUrl = url;
                return;
            }
            var b = browser;
            JsThread.Post(() => b.Load(url));
        }

        public void Reload(bool ignoreCache)
        {
            var b = browser;
            if (b != null)
                JsThread.Post(() => b.Load(b.Url ?? startUrl));
        }

        public void ExecuteJavaScript(string jsCode, string scriptUrl, int startLine)
        {
            if (browser != null)
                browser.MainFrame.ExecuteJavaScript(jsCode, scriptUrl, startLine);
        }

        public void ShowDevTools()
        {
            if (browser != null)
                browser.ShowDevTools();
        }

        public void Close()
        {
            if (browser != null)
                browser.Close();
        }
    }
}
