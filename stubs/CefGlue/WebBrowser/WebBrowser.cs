// Stand-in for CefGlue.WebBrowser (CefGlue.dll): the browser core handed to web clients, the web client
// factory every new browser asks for its client (private static defaultFactory, which miriDor replaces
// by reflection to set proxy credentials), and the browser event arguments.
using System;

namespace CefGlue.WebBrowser
{
    public sealed class CefWebBrowserCore
    {
        internal readonly CefBrowser Browser;

        internal CefWebBrowserCore(CefBrowser browser)
        {
            Browser = browser;
        }
    }

    public class CefWebClient : CefClient
    {
        internal readonly CefWebBrowserCore Core;

        public CefWebClient(CefWebBrowserCore context)
        {
            Core = context;
        }
    }

    public class CefWebRequestHandler : CefRequestHandler
    {
        internal readonly CefWebBrowserCore Core;

        public CefWebRequestHandler(CefWebBrowserCore context)
        {
            Core = context;
        }
    }

    public class CefWebClientFactory
    {
        private static Lazy<CefWebClientFactory> defaultFactory = new Lazy<CefWebClientFactory>(() => new CefWebClientFactory());

        /// <summary>The factory consulted when a browser is created.</summary>
        internal static CefWebClientFactory Default
        {
            get { return defaultFactory.Value; }
        }

        public virtual CefWebClient Create(CefWebBrowserCore context)
        {
            return new CefWebClient(context);
        }
    }

    public class CefAfterCreatedEventArgs : EventArgs
    {
        public CefAfterCreatedEventArgs(CefBrowser browser)
        {
            Browser = browser;
        }

        public CefBrowser Browser { get; private set; }
    }

    public sealed class CefDocumentCompletedEventArgs : EventArgs
    {
    }
}
