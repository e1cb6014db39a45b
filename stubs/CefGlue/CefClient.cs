// Stand-in for CefGlue's client and request handler bases (CefGlue.dll). Each browser gets its client
// from CefWebClientFactory when it is created; the stand-in makes no network requests, so the request
// handler's credentials are never asked for by a proxy.
namespace CefGlue
{
    public abstract class CefClient
    {
        /// <summary>null: no request handler, requests go on with their defaults.</summary>
        protected virtual CefRequestHandler GetRequestHandler()
        {
            return null;
        }
    }

    public abstract class CefRequestHandler
    {
        /// <summary>No credentials: false, and the authentication request is cancelled.</summary>
        protected virtual bool GetAuthCredentials(CefBrowser browser, bool isProxy, string host, int port, string realm, string scheme, out string username, out string password)
        {
            username = null;
            password = null;
            return false;
        }
    }
}
