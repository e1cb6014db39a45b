/*
 * Handles requests on a custom browser scheme that carries OAuth callbacks. The request path names
 * the protocol version, the app id and one further path value, and the query string becomes a
 * name/value dictionary. The handler closes the browser and cancels the request before handing
 * this data to OAuthFacade, so no response is ever served. For that reason the response methods
 * only log when they are reached.
 */
namespace miriDor.Controller.API.Oauth
{
    using System;
    using System.Collections.Generic;

    using CefGlue;

    class OauthSchemeHandler : CefSchemeHandler
    {
        /// <summary>
        /// Browser window that hosted the OAuth flow; it is closed as soon as the callback arrives.
        /// </summary>
        private CefBrowser browser;
        private OAuthFacade oAuthFacade;

        public OauthSchemeHandler(CefBrowser browser, OAuthFacade oAuthFacade)
        {
            this.browser = browser;
            this.oAuthFacade = oAuthFacade;
        }
        protected override void Cancel()
        {
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, ref string redirectUrl)
        {
            miriDor.Utilities.Logging.Logger.Log("Error, just called GetResponseHeaders in OauthSchemeHandler. Unexpected..", miriDor.Utilities.Logging.LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.error, "velveto");
            responseLength = 0;
            redirectUrl = "";
        }

        /// <summary>
        /// Example: a URL with path /v2/app1/cb and query ?code=x yields protocolVersion "v2",
        /// appId "app1", pathParameter "cb" and the dictionary {code: x}.
        /// </summary>
        protected override bool ProcessRequest(CefRequest request, CefSchemeHandlerCallback callback)
        {

            try
            {
                var url = new Uri(request.GetURL());
                // Empty entries are dropped, so a leading or doubled slash does not shift
                // positions; a path with fewer than three segments throws and lands in the catch
                // below.
                string[] pathFragments = url.AbsolutePath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                string protocolVersion = pathFragments[0];
                string appId = pathFragments[1];
                string pathParameter = pathFragments[2];
                var query = url.Query;
                var nameValueDic = new Dictionary<string, string>();

                var queryValues = DotNetOpenAuth.HttpUtility.ParseQueryString(query);
                foreach (var key in queryValues.AllKeys)
                {
                    nameValueDic[key.ToString()] = queryValues[key.ToString()];
                }

                // Window and request are ended before dispatch, so an exception thrown inside the
                // facade still leaves them closed.
                browser.Close();
                callback.Cancel();
                // Any version other than v1 or v2 is ignored without logging.
                if (protocolVersion.Equals("v1"))
                {
                    this.oAuthFacade.ProcessOAuth1UrlResponse(appId, pathParameter, nameValueDic);
                }
                else if (protocolVersion.Equals("v2"))
                {
                    this.oAuthFacade.ProcessOAuth2UrlResponse(appId, pathParameter, request.GetURL(), nameValueDic);
                }
            }
            catch (Exception ex)
            {
                miriDor.Utilities.Logging.Logger.LogWithException("SchemeHandler: Error while processing OAuth callback..", ex, miriDor.Utilities.Logging.LogLevel.enduser, miriDor.Utilities.Logging.Severity.error);

                // Closing is attempted again here because the error may have happened before the
                // first close; if this attempt fails too, that is only logged.
                try
                {
                    browser.Close();
                    callback.Cancel();
                }
                catch (Exception exc)
                {
                    miriDor.Utilities.Logging.Logger.LogWithException("SchemeHandler: Error while closing browser window..", exc, miriDor.Utilities.Logging.LogLevel.enduser, miriDor.Utilities.Logging.Severity.error);
                }
            }
            // Returns true on every path, including after errors.
            return true;

        }

        protected override bool ReadResponse(System.IO.Stream stream, int bytesToRead, out int bytesRead, CefSchemeHandlerCallback callback)
        {
            miriDor.Utilities.Logging.Logger.Log("Error, just called ReadResponse in OauthSchemeHandler. Unexpected..", miriDor.Utilities.Logging.LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.error, "velveto");
            bytesRead = bytesToRead;
            return true;
        }
    }
}
