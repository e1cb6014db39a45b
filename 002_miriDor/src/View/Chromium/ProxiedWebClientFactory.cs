/*
 * Supplies Chromium browsers with a web client whose request handler answers proxy authentication
 * with a fixed user name and password. The factory keeps the pair and creates one ProxiedWebClient
 * per browser core. That client builds its ProxiedWebRequestHandler once in its constructor and
 * returns the same handler on each GetRequestHandler call.
 */
using CefGlue.WebBrowser;
using CefGlue;

namespace miriDor.View.Chromium
{
    internal class ProxiedWebClientFactory : CefWebClientFactory
    {
        string userName;
        string password;

        public ProxiedWebClientFactory(string userName, string password)
        {
            this.userName = userName;
            this.password = password;
        }

        public override CefWebClient Create(CefWebBrowserCore context)
        {
            return new ProxiedWebClient(context, this.userName, this.password);
        }
    }

    internal class ProxiedWebClient : CefWebClient
    {
        private ProxiedWebRequestHandler requestHandler;

        public ProxiedWebClient(CefWebBrowserCore context, string user, string pw) : base(context)
        {
            this.requestHandler = new ProxiedWebRequestHandler(context, user, pw);
        }

        protected override CefRequestHandler GetRequestHandler()
        {
            return this.requestHandler;
        }
    }

    internal class ProxiedWebRequestHandler : CefWebRequestHandler
    {
        string user;
        string pw;

        public ProxiedWebRequestHandler(CefWebBrowserCore context, string user, string pw) : base(context)
        {
            this.user = user;
            this.pw = pw;
        }

        protected override bool GetAuthCredentials(CefBrowser browser, bool isProxy, string host, int port, string realm, string scheme, out string username, out string password)
        {
            // Proxy challenges are answered with the stored pair for any host, port, realm and
            // scheme, and are accepted by returning true; challenges from ordinary servers go to
            // the base handler.
            if (isProxy)
            {
                username = this.user;
                password = this.pw;
                return true;
            }
            else
            {
                return base.GetAuthCredentials(browser, isProxy, host, port, realm, scheme, out username, out password);
            }
        }
    }
}
