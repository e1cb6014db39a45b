/*
 * Sends log events and builds HTTP requests for the server at Constants.VelvetoHostUrl. The Notify
 * methods post form fields to a "/user/{id}/{machine}/log" path, mostly only when the clientBranch
 * setting is "PRODUCTIVE". GetWebServiceRequest and GetAuthWebServiceRequest return an
 * HttpWebRequest with caching disabled, a client version header and, if content is given, the
 * UTF-8 body already written, so callers only call GetResponse. The authenticated variant adds a
 * token from CalculateUserAuthToken built from the id, host name and password held in
 * UserParameters. UpdateLoginDetails uses that variant to push a new version or host name and, on
 * success, writes the new values back into the same parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using System.Windows;
using System.Windows.Threading;
using miriDor.Settings;
using System.Collections.Specialized;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Controller.API.Entities;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using miriDor.Controller.RestServices;
using System.Net.Cache;
using miriDor.Utilities.Logging;


namespace miriDor.Utilities
{
    /// <summary>
    /// Holds no state of its own; all shared data comes in through UserParameters, the application
    /// settings and Constants.
    /// </summary>
    class RestUtil
    {

        /// <summary>
        /// Sends one of two events. With no main database file on the productive branch it sends
        /// "firstLaunch" under user 0, since no user id exists yet. Otherwise, if parameters are
        /// given, it sends "velvetoLaunch" under that user's id. With no parameters and an existing
        /// database, nothing is sent. Errors from UploadValues are not caught here and reach the
        /// caller.
        /// </summary>
        public static void NotifyLaunch(UserParameters param = null)
        {
            // The database check runs first, so on a first launch the launch event is not sent
            // even when param is supplied.
            if (File.Exists(Constants.MainDatabasePath) == false && Properties.Settings.Default.clientBranch == "PRODUCTIVE")
            {
                NameValueCollection post_data = new NameValueCollection();
                post_data.Add("action", "firstLaunch");

                using (WebClient web = new WebClient())
                {

                    // Execute request
                    web.UploadValues(Constants.VelvetoHostUrl + "/user/0/" + Environment.MachineName + "/log", post_data);
                }
            }
            else if (param != null)
            {
                NameValueCollection post_data = new NameValueCollection();
                post_data.Add("action", "velvetoLaunch");

                // The user id comes from param["user.id"]. For example, id "42" on machine "PC1"
                // posts to the host followed by "/user/42/PC1/log".
                using (WebClient web = new WebClient())
                {
                    // Execute request
                    web.UploadValues(Constants.VelvetoHostUrl + "/user/" + (string)param["user.id"] + "/" + Environment.MachineName + "/log", post_data);

                }
            }
        }

        /// <summary>
        /// Builds a JSON object that holds only the non-null arguments, so passing null leaves that
        /// field out of the PUT. For example, newVersion "2.1" with a null host name sends
        /// {"currentVersion":"2.1"} to "/user/login".
        /// </summary>
        internal static void UpdateLoginDetails(UserParameters param, string newVersion, string newHostName)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            if(newVersion != null)
                result.currentVersion = newVersion;
            if (newHostName != null)
                result.hostName = newHostName;
            

            string sendObj = JsonConvert.SerializeObject(result);
            // The request and its body are built and sent before the try block, so failures while
            // writing the body are not caught by the handler below.
            HttpWebRequest request = GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/login", "PUT", sendObj, param);

            // Get response 
            try
            {
                using (var response = request.GetResponse())
                {
                    // Get the response stream 
                    using (var stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String responseString = reader.ReadToEnd();
                        RestResult res = JsonConvert.DeserializeObject<RestResult>(responseString);
                        // Local parameters change only after the server reports success, so they
                        // stay in step with the server. The token reads "user.hostName", so later
                        // authenticated requests use the new host name.
                        if (res.success)
                        {
                            if (newVersion != null)
                                param["client.version"] = newVersion;
                            if (newHostName != null)
                                param["user.hostName"] = newHostName;
                        }
                        else
                        {
                            Logger.Log("RestUtil.cs - Error while updating hostName/version on server! " + res.error, LogLevel.enduser, false, Severity.error);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Network, HTTP status and JSON errors all end here and are logged as a warning,
                // not rethrown, so the caller is not told the update failed.
                Logger.LogWithException("RestUtil.cs - Error while updating hostName/version on server! ", ex, LogLevel.enduser, Severity.warning);
            }
            
        }


        /// <summary>
        /// Sends the given text and the exception's message, not its stack trace, as a JSON string
        /// in the "data" field under user 0. This happens only on the productive branch, and ex
        /// must be non-null because ex.Message is read.
        /// </summary>
        public static void NotifyException(string text, Exception ex)
        {
            if (Properties.Settings.Default.clientBranch == "PRODUCTIVE")
            {
                NameValueCollection post_data = new NameValueCollection();
                post_data.Add("hostName", Environment.MachineName);
                post_data.Add("action", "exception");
                post_data.Add("data", JsonConvert.SerializeObject(new { Exception = text, ExceptionMessage = ex.Message }));

                using (WebClient web = new WebClient())
                {

                    // Execute request
                    web.UploadValues(Constants.VelvetoHostUrl + "/user/0/" + Environment.MachineName + "/log", post_data);
                }
            }
        }

        /// <summary>
        /// Logs that the wizard was opened, under user 0, only on the productive branch.
        /// </summary>
        public static void NotifyOpenWizard()
        {
            if (Properties.Settings.Default.clientBranch == "PRODUCTIVE")
            {
                NameValueCollection post_data = new NameValueCollection();
                post_data.Add("action", "openWizard");

                WebClient web = new WebClient();

                // Execute request
                web.UploadValues(Constants.VelvetoHostUrl + "/user/0/" + Environment.MachineName + "/log", post_data);

            }
        }

        /// <summary>
        /// This is the variant without authentication: there is no token header, and the body is
        /// written for any method whenever content is non-null. param must hold "client.version",
        /// which is read through GetParameter for the version header.
        /// </summary>
        public static HttpWebRequest GetWebServiceRequest(string address, string method, string content, UserParameters param)
        {
            Uri targetAddress = new Uri(address);

            HttpWebRequest request = WebRequest.Create(targetAddress) as HttpWebRequest;
            // Disable cache for webservice
            HttpRequestCachePolicy policy = new System.Net.Cache.HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.CachePolicy = policy;
            // Set accept to json for all requests
            request.Accept = "application/json";
            // Send client version
            request.Headers.Add("userClientVersion", (string)param.GetParameter("client.version"));


            // Set request method
            request.Method = method;
            // ContentType is always JSON here, whereas the authenticated variant takes it as an
            // argument.
            request.ContentType = "application/json";

            // Send JSON Content
            if (content != null)
            {
              
                // Write data to stream
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
                // ContentLength must be set before GetRequestStream is called. It is the byte
                // count of the UTF-8 encoding, not the character count, so "ä" counts as 2.
                request.ContentLength = bytes.Length;

                // Send request
                using (var stream = request.GetRequestStream())
                {
                    // Write data to stream
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }                
            }
            else
            {
                // Set RequestHeader to Zero
                request.ContentLength = 0;

            }

            // Headers and length must be set before this point, because the request stream has
            // already been opened and written.
            return request;
        }

        /// <summary>
        /// Like GetWebServiceRequest, but it adds a "userAuthToken" header and lets the caller
        /// choose the content type.
        /// </summary>
        public static HttpWebRequest GetAuthWebServiceRequest(string address, string method, string content, UserParameters param, string contentType = "application/json")
        {
            Uri targetAddress = new Uri(address);

            HttpWebRequest request = WebRequest.Create(targetAddress) as HttpWebRequest;

            // Disable cache for webservice
            HttpRequestCachePolicy policy = new System.Net.Cache.HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.CachePolicy = policy;

            // CalculateUserAuthToken fails through APIRequires when the id or password is empty,
            // so no request is created without credentials.
            string authToken = CalculateUserAuthToken((string)param.GetParameter("user.id"), (string)param.GetParameter("user.password"), (string)param["user.hostName"]);
            request.Headers.Add("userAuthToken", authToken);
            request.Headers.Add("userClientVersion", (string)param.GetParameter("client.version"));

            // Set request method
            request.Method = method;
            request.ContentType = contentType;

            // Send JSON Content
            if (content != null && (method == "POST" || method == "PUT" || method == "PATCH" || method == "DELETE"))
            {
                // If method is POST or PUT --> write data to stream
                Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
                request.ContentLength = bytes.Length;
                // Send request
                using (var stream = request.GetRequestStream())
                {
                    // Write data to stream
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
            }
            else
            {
                // Set RequestHeader to Zero
                request.ContentLength = 0;

            }

            return request;
        }

        /// <summary>
        /// Overload that reads the id, password and host name from UserParameters through its
        /// indexer.
        /// </summary>
        public static string CalculateUserAuthToken(UserParameters param)
        {
            return CalculateUserAuthToken((string)param["user.id"],(string)param["user.password"], (string)param["user.hostName"]);
        }

        /// <summary>
        /// Joins the id, host name and password with colons, in that order, and Base64-encodes the
        /// UTF-8 bytes. For example, "7", "PC1" and "pw" become the encoding of "7:PC1:pw". The
        /// host name is not checked, so a null host name gives "7::pw".
        /// </summary>
        public static string CalculateUserAuthToken(string userId, string password, string hostName)
        {
            APIRequires.NotNullOrEmpty(userId, "Cannot calc UserAuthToken without User Id");
            APIRequires.NotNullOrEmpty(password, "Cannot calc UserAuthToken without password");

            string tokenString = userId + ":" + hostName + ":" + password;
            var authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenString));

            return authToken;
        }

        /// <summary>
        /// Copies header pairs from an AppOAuthRequest onto an HttpWebRequest. Restricted headers
        /// cannot be set through the Headers collection, so each one is routed to its own property
        /// or method, and all other keys are set in Headers by name.
        /// </summary>
        public static void SetHeaderFields(HttpWebRequest httpReq, AppOAuthRequest request)
        {
            // Keys are compared case-sensitively with Equals, so "content-type" is not routed to
            // ContentType. Date and If-Modified-Since values must be tick counts and Range a
            // single integer start offset, because each is passed to Parse, which throws on
            // non-numeric text.
            if (request.headers != null)
            {
                // Set header fields
                foreach (string key in request.headers.Keys)
                {
                    // Special header fields must be handled here
                    if (key.Equals("Accept"))
                        httpReq.Accept = request.headers[key];
                    else if (key.Equals("Connection"))
                        httpReq.Connection = request.headers[key];
                    else if (key.Equals("Content-Length"))
                        httpReq.ContentLength = long.Parse(request.headers[key]);
                    else if (key.Equals("Content-Type"))
                        httpReq.ContentType = request.headers[key];
                    else if (key.Equals("Expect"))
                        httpReq.Expect = request.headers[key];
                    else if (key.Equals("Date"))
                        httpReq.Date = new DateTime(long.Parse(request.headers[key]));
                    else if (key.Equals("Host"))
                        httpReq.Host = request.headers[key];
                    else if (key.Equals("If-Modified-Since"))
                        httpReq.IfModifiedSince = new DateTime(long.Parse(request.headers[key]));
                    else if (key.Equals("Range"))
                        httpReq.AddRange(int.Parse((request.headers[key])));
                    else if (key.Equals("Referer "))
                        httpReq.Referer = request.headers[key];
                    else if (key.Equals("Referer"))
                        httpReq.Referer = request.headers[key];
                    else if (key.Equals("Transfer-Encoding"))
                    {
                        httpReq.TransferEncoding = request.headers[key];
                        httpReq.SendChunked = true;
                    }
                    else if (key.Equals("User-Agent"))
                        httpReq.UserAgent = request.headers[key];
                    else
                        httpReq.Headers[key] = request.headers[key];
                }
            }
        }
    }
}
