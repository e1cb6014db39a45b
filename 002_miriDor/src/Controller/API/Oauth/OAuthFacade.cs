/*
 * Runs OAuth 1.0a and OAuth 2 access for hosted apps. It starts authorization flows, finishes them
 * when the callback is reported, and signs the apps' outgoing requests with stored tokens. A flow
 * starts in RequestOAuthAuthorizationUrl, which picks the service, builds or fetches an
 * authorization URL, parks the request in the open-request list and passes the URL to the caller's
 * callback. The matching Process...Response method later finds that request by namespace and
 * service, stores the tokens through the data provider and drops it. PrepareOAuthRequest builds a
 * signed HttpWebRequest and writes its body, refreshing an expired OAuth 2 token first through one
 * shared worker thread per service. InvalidateOAuthToken clears a token unless a refresh is
 * running or has just finished.
 */
using Ninject;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Events;
using miriDor.Controller.API.OauthExtension;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.Network;
using System.Net.Security;
using miriDor.Settings;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using DotNetOpenAuth;
using DotNetOpenAuth.OAuth;
using DotNetOpenAuth.OAuth.ChannelElements;
using DotNetOpenAuth.OAuth.Messages;
using DotNetOpenAuth.OAuth2;
using miriDor.Model.Entities;
using miriDor.Utilities;
using miriDor.Event.Core;
using miriDor.Controller.API.StaticHandler;
using miriDor.Utilities.Logging;
using Newtonsoft.Json;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Oauth
{

    class OAuthFacade : CefGlue.CefSchemeHandlerFactory
    {
        [MainProvider]
        [Inject]
        public IDataProvider DataProvider { get; set; }
        [Inject]
        public miriDor.Controller.API.Apps.AppFacade AppFacade { get; set; }
        /// <summary>
        /// Authorization flows that were started but not yet completed. An entry is added just
        /// before its URL is handed out and removed only after a successful response, so a flow
        /// that is never answered stays here.
        /// </summary>
        List<OauthUrlRequest> openRequests { get; set; }
        UserParameters userParameters { get; set; }
        IEventPublisher eventPublisher { get; set; }

        /// <summary>
        /// In-flight OAuth 2 refreshes, keyed by "namespace/service". An entry lives only while at
        /// least one caller is waiting on it.
        /// </summary>
        ConcurrentDictionary<string, RefreshRequest> lockDict = new ConcurrentDictionary<string, RefreshRequest>();
        /// <summary>
        /// Time of the last successful refresh, keyed by app namespace alone and stored in local
        /// time. Only InvalidateOAuthToken reads it, for its one-minute grace window.
        /// </summary>
        Dictionary<string, DateTime> lastRefreshDict = new Dictionary<string, DateTime>();

        public OAuthFacade(IEventPublisher eventPublisher, UserParameters userParameters)
        {
            openRequests = new List<OauthUrlRequest>();
            this.userParameters = userParameters;
            this.eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Joins the fixed base, the version, the namespace and the service with slashes, so ("v2",
        /// "a", "b") ends in "/v2/a/b". The OAuth 2 code exchange rebuilds the same value for its
        /// callback, so both sides must keep producing identical strings.
        /// </summary>
        string GetCallbackUrl(string oauthVersion, string appNamespace, string serviceName)
        {
            return string.Join("/", new string[] { "https://oauth.velveto", oauthVersion, appNamespace, serviceName });
        }

        /// <summary>
        /// Scans the whole list without stopping early, so if two open requests share a namespace
        /// and service, the one added last is returned. It returns null, after logging, when
        /// nothing matches.
        /// </summary>
        OauthUrlRequest GetOpenRequest(string appNamespace, string serviceName)
        {
            OauthUrlRequest oauthUrlRequest = null;
            foreach (var oauthUrl in openRequests)
            {
                if (oauthUrl.AppNamespace.Equals(appNamespace) && oauthUrl.ServiceName.Equals(serviceName))
                {
                    oauthUrlRequest = oauthUrl;
                }
            }

            if (oauthUrlRequest == null)
            {
                Logger.Log("[OAuth] Respone for non-open request!! " + appNamespace + " / " + serviceName, LogLevel.enduser, false, Severity.error, "velveto");
            }

            return oauthUrlRequest;
        }

        /// <summary>
        /// Returns a ready-to-send request for an app call, or null after reporting an internal
        /// error when the service name is unknown. Request bodies are written here, so the returned
        /// request already has its body sent when one was given.
        /// </summary>
        public HttpWebRequest PrepareOAuthRequest(App app, AppOAuthRequest request, IJavascriptExecutable success, IJavascriptExecutable alert, IJavascriptExecutable error, ProgressProvider progress)
        {
            if (!app.oauthServices.ContainsKey(request.oauthServiceName))
            {
                if (error != null)
                    error.Execute(WebRequestError.InternalError, null, null, "Invalid OAuth service name was given!");
                return null;
            }

            AppOauthService oauthService = app.oauthServices[request.oauthServiceName];

            if (oauthService.CustomCertificate != null)
            {
                // The certificate is registered for the target URL before the request object
                // exists, so it is in place when the connection is checked.
                CertificateVerifier.RegisterCustomCertificateCall(request.url, oauthService.CustomCertificate);
            }

            HttpWebRequest httpReq;
            if (oauthService.oauthVersion == AppOauthService.OauthVersion.V10a)
            {
                // OAuth 1.0a: the stored access token and secret are loaded into a throwaway token
                // manager so the consumer can sign with them. The request-token arguments are
                // empty because no authorization flow is running.
                InMemoryTokenManager tokenManager = new InMemoryTokenManager(oauthService.clientId, oauthService.clientSecret);
                tokenManager.ExpireRequestTokenAndStoreNewAccessToken(null, "", oauthService.accessToken, oauthService.accessTokenSecret);

                using (DesktopConsumer consumer = new DesktopConsumer(oauthService.Oauth1ServiceDescription, tokenManager))
                {
                    var extraParams = new Dictionary<string, string>();

                    // The request is signed for the app's URL and HTTP method, with no extra
                    // parameters. The consumer is disposed once the signed request exists.
                    httpReq = consumer.PrepareAuthorizedRequest(new DotNetOpenAuth.Messaging.MessageReceivingEndpoint(request.url, request.type.ToHttpDeliveryMethod()), oauthService.accessToken, extraParams);
                }
            }
            else
            {
                httpReq = WebRequest.Create(request.url) as HttpWebRequest;
                httpReq.Method = request.type.ToHttpRequestMethod();
                // OAuth 2: the client is used here only to attach the current access token to the
                // request.
                var tmpClient = new UserAgentClient(oauthService.Oauth2ServiceDescription, oauthService.clientId, oauthService.clientSecret);
                // The token is remembered so the code can tell afterwards whether a refresh
                // replaced it.
                var accessTokenBefore = oauthService.accessToken;
                var authState = new AuthorizationState();

                // The expiry is stored in UTC; a refresh only happens when a refresh token exists,
                // otherwise the expired token is sent as is.
                if (oauthService.accessTokenExpirationDate < DateTime.UtcNow && !string.IsNullOrEmpty(oauthService.refreshToken))
                {
                    RefreshTokenAuthState(oauthService, authState, alert);
                }


                // The refresh, if any, wrote its result onto oauthService, so reading from it
                // picks up the new token and expiry. If there was no refresh, or the refresh
                // failed, the old values are used.
                authState.AccessToken = oauthService.accessToken;
                authState.AccessTokenExpirationUtc = oauthService.accessTokenExpirationDate;
                tmpClient.AuthorizeRequest(httpReq, authState);

                // A changed token means a refresh succeeded. Only then is the service persisted,
                // so later sessions start with the fresh token.
                if (!accessTokenBefore.Equals(authState.AccessToken))
                {
                    using (var context = DataProvider.CreateDataContext(false))
                    {
                        context.Update<AppOauthService>(oauthService);
                    }
                }
            }
            // Caching is turned off, so every call reaches the server with its current signature.
            httpReq.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

            // Caller headers are set before any body is written. UploadFileSimple depends on this,
            // because it checks for a caller-supplied Content-Type.
            RestUtil.SetHeaderFields(httpReq, request);

            // Only one body source is used, in this order of precedence: a non-blank data string,
            // then form data, then a file. A request carrying both data and a file sends only the
            // data.
            if (!String.IsNullOrWhiteSpace(request.data))
            {
                var body = Encoding.UTF8.GetBytes(request.data);
                using (var stream = httpReq.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            else if (request.formData != null)
            {
                UploadFormData(request, httpReq, progress);
            }
            else if (request.file != null)
            {
                UploadFileSimple(request, httpReq, progress);
            }

            return httpReq;
        }


        /// <summary>
        /// Blocks until the shared refresh for this service has finished, then copies its result
        /// into the caller's authState. On success the worker also writes the new token and expiry
        /// onto the service object captured by the first caller.
        /// </summary>
        void RefreshTokenAuthState(AppOauthService service, AuthorizationState authState, IJavascriptExecutable alert)
        {
            // Refreshes are coalesced per service: all concurrent callers for the same service
            // share one RefreshRequest, one worker thread and one AuthorizationState. A new
            // RefreshRequest and thread object are built on every call,
            // but GetOrAdd keeps only the first, so the losers' threads are never started.
            var request = lockDict.GetOrAdd(service.appNamespace + "/" + service.serviceName, new RefreshRequest
            {
                State = authState,
                Thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        Logger.Log("Refreshing OAuth for " + service.appNamespace, LogLevel.verbose, false, Severity.info, "velveto");
                        // The refresh token is sent to the store backend, which performs the
                        // refresh and answers in form-encoded query-string format.
                        var refreshInfo = JsonConvert.SerializeObject(new ValueContainer<string>
                        (
                            service.refreshToken
                        ));
                        var refreshTokenUrl = string.Format(Constants.UrlStoreOAuth2RefreshToken, service.appNamespace, service.serviceName);
                        var webRequest = RestUtil.GetAuthWebServiceRequest(refreshTokenUrl, "POST", refreshInfo, userParameters, "application/json");
                        using (var response = webRequest.GetResponse())
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            var responseString = sr.ReadToEnd();
                            var responseData = HttpUtility.ParseQueryString(responseString);
                            authState.AccessToken = responseData["access_token"];
                            // Both fields are read as seconds from now, and "expires_in" wins over
                            // "expires". For example, expires_in=3600 at time T gives an expiry of
                            // T plus one hour. A non-numeric value throws and ends up in the catch
                            // below.
                            if (!string.IsNullOrEmpty(responseData["expires_in"]))
                            {
                                authState.AccessTokenExpirationUtc = DateTime.UtcNow.AddSeconds(double.Parse(responseData["expires_in"]));
                                authState.AccessTokenIssueDateUtc = DateTime.UtcNow;
                            }
                            else if (!String.IsNullOrEmpty(responseData["expires"]))
                            {
                                authState.AccessTokenExpirationUtc = DateTime.UtcNow.AddSeconds(double.Parse(responseData["expires"]));
                                authState.AccessTokenIssueDateUtc = DateTime.UtcNow;
                            }
                            service.accessToken = authState.AccessToken;
                            // A refresh that names no expiry gives a token that does not expire.
                            service.accessTokenExpirationDate = authState.AccessTokenExpirationUtc ?? DateTime.MaxValue;
                            // Recorded in local time, because InvalidateOAuthToken compares it
                            // with DateTime.Now.
                            lastRefreshDict[service.appNamespace] = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any failure the user is shown an alert tied to the app. The stored
                        // token stays as it was, so the caller goes on with the expired token.
                        try
                        {
                            var action = new CustomAction()
                            {
                                appNamespace = service.appNamespace
                            };
                            action.eventHandler = alert.NativeHandle;
                            AlertHandler.RaiseAlert(new Alert()
                            {
                                action = action,
                                message = "Access for app expired. Please authenticate in settings menu!",
                                type = AlertType.error
                            });
                            Logger.LogWithException("Error while refreshing OAuth token", ex, LogLevel.enduser, Severity.warning);
                        }
                        catch (Exception)
                        {
                            // The original refresh exception is logged, not the one raised while
                            // showing the alert.
                            Logger.LogWithException("Error while showing refresh message", ex, LogLevel.enduser, Severity.error);
                        }
                    }
                })
            });

            // The count is raised before the worker starts, so the entry cannot be removed while
            // this caller still needs it.
            var requestCount = System.Threading.Interlocked.Increment(ref request.RequestCount);

            Logger.Log("New RefreshRequest for " + service.appNamespace + " - count = " + requestCount, LogLevel.verbose, false, Severity.info, "velveto");
            // Checking the state and starting the thread must happen together under the lock.
            // Otherwise two callers could both see Unstarted, and the second Start would throw. A
            // caller that arrives after the worker finished sees a stopped thread, skips the
            // start, and its Join returns at once.
            lock (request)
            {
                if (request.Thread.ThreadState == System.Threading.ThreadState.Unstarted)
                {
                    request.Thread.Start();
                }
            }


            request.Thread.Join();

            Logger.Log("Joined RefreshRequest for " + service.appNamespace, LogLevel.verbose, false, Severity.info, "velveto");

            // For the first caller request.State is its own authState, so these copies change
            // nothing. Every other caller receives the first caller's result.
            authState.AccessToken = request.State.AccessToken;
            authState.AccessTokenExpirationUtc = request.State.AccessTokenExpirationUtc;
            authState.AccessTokenIssueDateUtc = request.State.AccessTokenIssueDateUtc;

            requestCount = System.Threading.Interlocked.Decrement(ref request.RequestCount);

            // The last waiter removes the entry. A finished thread cannot be restarted, so the
            // next expiry needs a fresh RefreshRequest.
            if (requestCount == 0)
            {
                lockDict.TryRemove(service.appNamespace + "/" + service.serviceName, out request);
            }
        }

        /// <summary>
        /// The return value means the token can still be recovered. It is true when recovery is
        /// already underway, or when a refresh token exists for the next request to use.
        /// </summary>
        public bool InvalidateOAuthToken(string appNamespace, string serviceName)
        {
            // Returns true without clearing the stored token while a refresh is running for this
            // service or within one minute of the namespace's last one, so a burst of failing
            // requests right after a refresh does not wipe the fresh token.
            if (lockDict.ContainsKey(appNamespace + "/" + serviceName) || (lastRefreshDict.ContainsKey(appNamespace) && DateTime.Now - lastRefreshDict[appNamespace] < TimeSpan.FromMinutes(1)))
            {
                return true;
            }

            using (var context = DataProvider.CreateDataContext(false))
            {
                // Exactly one persisted record must match. Zero or several matches are logged and
                // give false, with nothing changed.
                var serviceList = context.Fetch<AppOauthService>(s => s.appNamespace == appNamespace && s.serviceName == serviceName);
                if (serviceList.Count == 1)
                {
                    // The app's own service object, which the next request reads.
                    var service = AppFacade.GetApp(appNamespace).oauthServices[serviceName];
                    service.accessToken = "";
                    // The default DateTime lies in the past, so the next PrepareOAuthRequest
                    // treats the token as expired and refreshes it when a refresh token is
                    // present.
                    service.accessTokenExpirationDate = new DateTime();
                    service.accessTokenExpirationDuration = 0;
                    context.Update<AppOauthService>(service);
                    return !String.IsNullOrWhiteSpace(service.refreshToken);
                }
                else
                {
                    Logger.Log("Invalid parameter. OAuth Service " + serviceName + " for app " + appNamespace + " does not exist", LogLevel.enduser, false, Severity.error, "velveto");
                    return false;
                }
            }

        }

        /// <summary>
        /// Writes a multipart body in three groups, whatever order the entries have: string fields
        /// first, then JSON parts, then files. The exact Content-Length is computed before anything
        /// is sent, so the bytes written must match that sum.
        /// </summary>
        void UploadFormData(AppOAuthRequest request, HttpWebRequest httpReq, ProgressProvider progress)
        {
            // The boundary is built from the current tick count in hex, so it changes with every
            // upload.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            var beginBoundary = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            var endBoundary = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            httpReq.ContentType = "multipart/form-data; boundary=" + boundary;
            // Both timeouts are thirty minutes, that is 1,800,000 ms, to allow for large files.
            // The method is forced to POST whatever the app asked for.
            httpReq.ReadWriteTimeout = (int)TimeSpan.FromMinutes(30d).TotalMilliseconds;
            httpReq.Timeout = (int)TimeSpan.FromMinutes(30d).TotalMilliseconds;
            httpReq.Method = "POST";

            // The small parts are buffered first, so their total length is known before the files
            // are streamed.
            MemoryStream headerStream = new MemoryStream();

            string header = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

            foreach (var f in request.formData)
            {
                if (f.type != FormDataType.String)
                    continue;

                headerStream.Write(beginBoundary, 0, beginBoundary.Length);
                var finalHeader = String.Format(header, f.name, f.value);
                var data = System.Text.Encoding.UTF8.GetBytes(finalHeader);
                headerStream.Write(data, 0, data.Length);
            }

            // JSON parts get only a content type and no Content-Disposition, so they carry no
            // field name.
            header = "Content-Type: application/json; charset=UTF-8\r\n\r\n{0}";

            foreach (var f in request.formData)
            {
                if (f.type != FormDataType.Json)
                    continue;

                headerStream.Write(beginBoundary, 0, beginBoundary.Length);
                var finalHeader = String.Format(header, f.value);
                var data = System.Text.Encoding.UTF8.GetBytes(finalHeader);
                headerStream.Write(data, 0, data.Length);
            }

            header = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            // The array is sized by all entries because that is an upper bound on the number of
            // files. Only the first index slots get filled.
            byte[][] fileHeaders = new byte[request.formData.Length][];
            int index = 0;
            long contentLength = 0;

            foreach (var f in request.formData)
            {
                if (f.type != FormDataType.File)
                    continue;


                FileHandle file = f.value as FileHandle;

                string fileFormData = String.Format(header, f.name, file.GetFileName(), MimeTypes.GetMimeType(Path.GetExtension(file.GetFileName())));

                fileHeaders[index] = System.Text.Encoding.UTF8.GetBytes(fileFormData);

                // Each file adds its boundary, its header and its exact size. For example, a
                // 48-byte boundary, a 100-byte header and a 1000-byte file add 1148 bytes.
                contentLength += beginBoundary.Length;
                contentLength += fileHeaders[index].Length;
                contentLength += file.GetFileSizeExact();
                index++;
            }

            contentLength += headerStream.Length;
            contentLength += endBoundary.Length;

            httpReq.ContentLength = contentLength;

            index = 0;
            // Progress starts at the length of the buffered parts, because those are sent first.
            double completedSize = headerStream.Length;

            using (var memWriter = httpReq.GetRequestStream())
            {
                headerStream.Seek(0, SeekOrigin.Begin);
                headerStream.WriteTo(memWriter);
                headerStream.Close();
                headerStream.Dispose();

                // This loop must skip the same entries in the same order as the sizing loop, so
                // that fileHeaders[index] belongs to this file.
                foreach (var f in request.formData)
                {
                    if (f.type != FormDataType.File)
                        continue;


                    FileHandle file = f.value as FileHandle;
                    memWriter.Write(beginBoundary, 0, beginBoundary.Length);
                    memWriter.Write(fileHeaders[index], 0, fileHeaders[index].Length);

                    completedSize += beginBoundary.Length + fileHeaders[index].Length;
                    index++;

                    using (var fileStream = file.AsReadStream())
                    {
                        var buffer = new byte[4096];

                        int bytesRead = -1;

                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memWriter.Write(buffer, 0, bytesRead);
                            completedSize += bytesRead;
                            // Progress is the share of the total Content-Length sent so far. For
                            // example, 500 of 2000 bytes reports 25.
                            progress.SetProgress((int)(completedSize / contentLength * 100.0));
                        }
                        fileStream.Close();
                    }
                }

                memWriter.Write(endBoundary, 0, endBoundary.Length);
                memWriter.Close();
            }
        }

        /// <summary>
        /// Streams one file as the raw request body. The file handle is disposed when the upload
        /// ends.
        /// </summary>
        void UploadFileSimple(AppOAuthRequest request, HttpWebRequest httpReq, ProgressProvider progress)
        {
            using (FileHandle fileHandle = request.file)
            {
                using (Stream fileStream = fileHandle.AsReadStream())
                {
                    var fileSize = fileHandle.GetFileSizeExact();
                    httpReq.ContentLength = (long)fileSize;
                    // The MIME type is guessed from the file extension only when the caller gave
                    // no Content-Type header.
                    if (request.headers == null || !request.headers.ContainsKey("Content-Type")) httpReq.ContentType = MimeTypes.GetMimeType(Path.GetExtension(fileHandle.GetFileName()));
                    httpReq.ReadWriteTimeout = (int)TimeSpan.FromMinutes(30d).TotalMilliseconds;
                    httpReq.Timeout = (int)TimeSpan.FromMinutes(30d).TotalMilliseconds;
                    using (var stream = httpReq.GetRequestStream())
                    {
                        var buffer = new byte[4096];

                        int bytesRead = -1;
                        double writtenBytes = 0;

                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, bytesRead);
                            writtenBytes += bytesRead;
                            // The counter is a double, so the division is not an integer division.
                            // For example, 2048 of 8192 bytes reports 25. An empty file never
                            // enters the loop, so it reports no progress.
                            progress.SetProgress((int)(writtenBytes / fileSize * 100.0));
                        }

                        stream.Close();
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets a request token and authorization URL with this app's callback attached. The token
        /// manager is kept on the request so the response step can exchange the verifier with it.
        /// </summary>
        void ProcessOAuth1UrlRequest(OauthUrlRequest request)
        {
            InMemoryTokenManager tokenManager = new InMemoryTokenManager(request.Service.clientId, request.Service.clientSecret);

            DesktopConsumer consumer = new DesktopConsumer(request.Service.Oauth1ServiceDescription, tokenManager);
            var extraParameters = new Dictionary<string, string>();
            extraParameters["oauth_callback"] = GetCallbackUrl("v1", request.AppNamespace, request.ServiceName);
            string temp;
            Uri url = consumer.RequestUserAuthorization(extraParameters, null, out temp);
            request.TokenManager = tokenManager;
            // The request is registered before the URL is handed out, so a quick callback can
            // still find it.
            openRequests.Add(request);
            request.UrlCallback.Execute(url.AbsoluteUri);
        }


        public void ProcessOAuth1UrlResponse(string appNamespace, string serviceName, IDictionary<string, string> queryParams)
        {
            var oauthUrl = GetOpenRequest(appNamespace, serviceName);
            if (oauthUrl == null)
            {
                return;
            }

            DesktopConsumer consumer = new DesktopConsumer(oauthUrl.Service.Oauth1ServiceDescription, oauthUrl.TokenManager);
            // Indexing the dictionary throws if the callback lacks oauth_token or oauth_verifier.
            var response = consumer.ProcessUserAuthorization(queryParams["oauth_token"], queryParams["oauth_verifier"]);

            var service = oauthUrl.Service;
            service.accessToken = response.AccessToken;
            // The access-token secret comes from the token manager that was kept with the flow,
            // because the response object carries only the token.
            service.accessTokenSecret = oauthUrl.TokenManager.GetTokenSecret(response.AccessToken);

            var dataContext = DataProvider.CreateDataContext(false);
            dataContext.Update<AppOauthService>(service);

            oauthUrl.SuccessCallback.Execute(appNamespace, serviceName);

            openRequests.Remove(oauthUrl);
        }

        /// <summary>
        /// A service with a client ID builds its authorization URL itself ("local"). Otherwise the
        /// store backend is asked for the URL as plain text. IsLocal is saved on the request
        /// because the response step takes the matching path.
        /// </summary>
        void ProcessOAuth2UrlRequest(OauthUrlRequest request)
        {
            string url = null;

            request.IsLocal = !string.IsNullOrWhiteSpace(request.Service.clientId);
            if (request.IsLocal)
            {
                var client = new UserAgentClient(request.Service.Oauth2ServiceDescription, request.Service.clientId, request.Service.clientSecret);

                var scope = new List<string>();
                // Each scope entry is reduced to its string. A missing scope list gives an empty
                // request.
                if (request.Service.scope != null)
                {
                    foreach (var s in request.Service.scope)
                    {
                        scope.Add(s.scope);
                    }
                }

                string callback = GetCallbackUrl("v2", request.AppNamespace, request.ServiceName);

                var u = client.RequestUserAuthorization(scope, null, new Uri(callback));
                url = u.AbsoluteUri;
            }
            else
            {
                var remoteUrl = string.Format(Constants.UrlStoreOAuth2GetAuthUrl, request.AppNamespace, request.ServiceName);
                var bookingAppServiceRequest = RestUtil.GetAuthWebServiceRequest(remoteUrl, "GET", null, userParameters, "text/plain");
                using (var response = bookingAppServiceRequest.GetResponse())
                {
                    var remoteReader = new StreamReader(response.GetResponseStream());
                    url = remoteReader.ReadToEnd();
                }
            }

            openRequests.Add(request);
            request.UrlCallback.Execute(url);
        }

        /// <summary>
        /// Completes an OAuth 2 flow, either by exchanging the code locally or by taking the tokens
        /// the backend placed in the query. It then persists the service, notifies the callback and
        /// the event publisher, and closes the open request.
        /// </summary>
        public void ProcessOAuth2UrlResponse(string appNamespace, string serviceName, string url, IDictionary<string, string> queryParams)
        {
            var oauthUrl = GetOpenRequest(appNamespace, serviceName);
            if (oauthUrl == null)
            {
                return;
            }

            var service = oauthUrl.Service;
            if (oauthUrl.IsLocal)
            {
                // Here the client secret is sent as a POST parameter, unlike the client used for
                // signing requests.
                var client = new UserAgentClient(oauthUrl.Service.Oauth2ServiceDescription, oauthUrl.Service.clientId, ClientCredentialApplicator.PostParameter(oauthUrl.Service.clientSecret));

                var authState = new AuthorizationState();
                // The callback must equal the one used when the URL was built, since the token
                // endpoint matches the redirect URI.
                authState.Callback = new Uri(GetCallbackUrl("v2", oauthUrl.AppNamespace, oauthUrl.ServiceName));
                var response = client.ProcessUserAuthorization(new Uri(url), authState);

                service.accessToken = response.AccessToken;
                service.refreshToken = response.RefreshToken;
                // Expiry comes from the response if present, else from the configured duration in
                // seconds. If neither exists, the previous date is kept.
                if (response.AccessTokenExpirationUtc != null)
                    service.accessTokenExpirationDate = response.AccessTokenExpirationUtc.Value;
                else if (oauthUrl.Service.accessTokenExpirationDuration > 0)
                    service.accessTokenExpirationDate = DateTime.UtcNow.AddSeconds(oauthUrl.Service.accessTokenExpirationDuration);
            }
            else
            {
                //Oauth over backend service (Server OAuth)
                if (queryParams.ContainsKey("access_token"))
                {
                    service.accessToken = queryParams["access_token"];
                }
                if (queryParams.ContainsKey("refresh_token"))
                {
                    service.refreshToken = queryParams["refresh_token"];
                }
                if (queryParams.ContainsKey("expires_in"))
                {
                    service.accessTokenExpirationDate = DateTime.UtcNow.AddSeconds(double.Parse(queryParams["expires_in"]));
                }

                // Checked after "expires_in", so "expires" wins when both are present.
                if (queryParams.ContainsKey("expires"))
                {
                    service.accessTokenExpirationDate = DateTime.UtcNow.AddSeconds(double.Parse(queryParams["expires"]));
                }

                // A still-default expiry means none was ever given. MaxValue marks the token as
                // non-expiring, as the refresh path does.
                if (service.accessTokenExpirationDate.Ticks == 0)
                {
                    service.accessTokenExpirationDate = DateTime.MaxValue;
                }
            }

            var dataContext = DataProvider.CreateDataContext(false);
            dataContext.Update<AppOauthService>(service);

            oauthUrl.SuccessCallback.Execute(appNamespace, serviceName);
            eventPublisher.RaiseEvent(new OAuthSuccessEvent(appNamespace));

            openRequests.Remove(oauthUrl);
        }

        /// <summary>
        /// When no service name is given, the app must have exactly one service. More than one
        /// throws ArgumentException, and none makes First throw.
        /// </summary>
        public void RequestOAuthAuthorizationUrl(App app, OauthUrlRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.ServiceName))
            {
                if (app.oauthServices.Count > 1)
                    throw new ArgumentException("[OAuth] App " + app.appNamespace + " has more than one service!");
                request.Service = app.oauthServices.Values.First();
            }
            else
            {
                request.Service = app.oauthServices[request.ServiceName];
            }


            if (request.Service.oauthVersion == AppOauthService.OauthVersion.V10a)
            {
                ProcessOAuth1UrlRequest(request);
            }
            else
            {
                ProcessOAuth2UrlRequest(request);
            }
        }

        /// <summary>
        /// Each request on the registered scheme gets a new handler bound to this facade.
        /// </summary>
        protected override CefGlue.CefSchemeHandler Create(CefGlue.CefBrowser browser, string schemeName, CefGlue.CefRequest request)
        {
            return new OauthSchemeHandler(browser, this);
        }

        /// <summary>
        /// Refreshes synchronously from the persisted record, without coalescing with
        /// PrepareOAuthRequest. It returns false on any failure, including a missing record, which
        /// makes First throw. If the response names no expiry, the old expiry stays.
        /// </summary>
        internal bool RefreshService(string appNamespace, string serviceName)
        {
            using (var context = DataProvider.CreateDataContext(false))
            {
                try
                {
                    var service = context.Fetch<AppOauthService>(s => s.appNamespace == appNamespace && s.serviceName == serviceName).First();
                    var refreshInfo = JsonConvert.SerializeObject(new ValueContainer<string>
                    (
                        service.refreshToken
                    ));
                    var refreshTokenUrl = string.Format(Constants.UrlStoreOAuth2RefreshToken, service.appNamespace, service.serviceName);
                    var webRequest = RestUtil.GetAuthWebServiceRequest(refreshTokenUrl, "POST", refreshInfo, userParameters, "application/json");
                    using (var response = webRequest.GetResponse())
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        var responseString = sr.ReadToEnd();
                        var responseData = HttpUtility.ParseQueryString(responseString);
                        service.accessToken = responseData["access_token"];
                        if (!string.IsNullOrEmpty(responseData["expires_in"]))
                        {
                            service.accessTokenExpirationDate = DateTime.UtcNow.AddSeconds(double.Parse(responseData["expires_in"]));
                        }
                        else if (!String.IsNullOrEmpty(responseData["expires"]))
                        {
                            service.accessTokenExpirationDate = DateTime.UtcNow.AddSeconds(double.Parse(responseData["expires"]));
                        }
                        context.Update(service);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while refreshing access token", ex, LogLevel.enduser, Severity.warning);
                    return false;
                }
            }
        }

        /// <summary>
        /// Shared state for one coalesced refresh: the number of waiting callers (changed only
        /// through Interlocked), the first caller's state that the worker fills, and the worker
        /// thread.
        /// </summary>
        private class RefreshRequest
        {
            public int RequestCount;
            public AuthorizationState State { get; set; }
            public System.Threading.Thread Thread { get; set; }
        }
    }
}
