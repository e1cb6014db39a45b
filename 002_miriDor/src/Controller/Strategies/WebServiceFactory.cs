/*
 * Builds HttpWebRequest objects for web service calls, with caching turned off and a client
 * version header taken from the stored user parameters. The authenticated variant appends the
 * given address to a fixed base address. It also adds a header derived from the user id and
 * password through CalculateUserAuthToken. The other variant takes an absolute address and sends
 * no credentials. Both write any request body before returning.
 */
using Redemption;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Cache;
using miriDor.Model.Entities;
using miriDor.Model.Exceptions;
using miriDor.Settings;
using System.IO;

namespace miriDor.Controller.Strategies
{
    class WebServiceFactory
    {
        /// <summary>
        /// Queried on every request build rather than copied, so the id, password and client
        /// version are read fresh each time.
        /// </summary>
        UserParameters userParameters;

        public WebServiceFactory(UserParameters userParameters)
        {
            this.userParameters = userParameters;
        }


        private string GetBaseAddress()
        {
            return "https://service.example:8090/velveto/resources/";   
        }

        

        public HttpWebRequest GetAuthWebServiceRequest(string address, string method, string content, string contentType = "application/json")
        {
            Uri uri = new Uri(GetBaseAddress() + address);

            var webRequest = WebRequest.Create(uri) as HttpWebRequest;
            // NoCacheNoStore sends each call to the server and keeps responses out of the local
            // cache.
            HttpRequestCachePolicy policy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            webRequest.CachePolicy = policy;
            string userAuthHeader = CalculateUserAuthToken(userParameters.GetParameter(UserParameters.UserId),
                                            userParameters.GetParameter(UserParameters.UserPassword));
            webRequest.Headers.Add("userAuthToken", userAuthHeader);
            webRequest.Headers.Add("userClientVersion", userParameters.GetParameter(UserParameters.ClientVersion));
            webRequest.Method = method;
            webRequest.ContentType = contentType;

            // A body is written only for POST; for any other method the content is ignored and the
            // length is set to zero.
            if (content != null && method == "POST")
            {
                byte[] reqContent = System.Text.Encoding.UTF8.GetBytes(content);
                webRequest.ContentLength = reqContent.Length;

                // Opening the request stream begins sending, so all headers and ContentLength must
                // already be set at this point.
                using (var reqStream = webRequest.GetRequestStream())
                {
                    reqStream.Write(reqContent, 0, reqContent.Length);
                    reqStream.Close();
                }
            }
            else
                webRequest.ContentLength = 0;

            
            return webRequest;
        }


        public HttpWebRequest GetWebServiceRequest(string address, string method, string content, string contentType = "application/json")
        {
            Uri uri = new Uri(address);

            // The address must be absolute; for a non-HTTP scheme the as cast yields null and the
            // next property access throws.
            var webRequest = WebRequest.Create(uri) as HttpWebRequest;
            HttpRequestCachePolicy policy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            webRequest.CachePolicy = policy;
            webRequest.Headers.Add("userClientVersion", userParameters.GetParameter(UserParameters.ClientVersion));
            webRequest.Method = method;
            webRequest.ContentType = contentType;

            // Unlike the authenticated variant, a non-null body is written for any method, not
            // only POST.
            if (content != null)
            {
                byte[] reqContent = System.Text.Encoding.UTF8.GetBytes(content);
                webRequest.ContentLength = reqContent.Length;

                using (var reqStream = webRequest.GetRequestStream())
                {
                    reqStream.Write(reqContent, 0, reqContent.Length);
                    reqStream.Close();
                }
            }
            else
                webRequest.ContentLength = 0;


            return webRequest;
        }
        


        public static string CalculateUserAuthToken(string userId, string password)
        {
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            // A null password hashes like an empty one; a null user id likewise becomes an empty
            // prefix in the concatenation below.
            byte[] hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password ?? string.Empty));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // The x2 format gives two lowercase hex digits per byte, so the 20-byte SHA-1 hash
                // becomes 40 characters.
                builder.Append(hash[i].ToString("x2"));
            }
            string hashPW = builder.ToString();

            // Example: user id "u7" gives "u7:" plus 40 hex digits, 43 bytes, which Base64 encodes
            // to 60 characters.
            string userAuthString = userId + ":" + hashPW;
            string auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userAuthString));
            return auth;
        }
    }
}
