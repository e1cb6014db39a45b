// Stand-in for DotNetOpenAuth (no registry serves it): query-string parsing and the RFC 3986
// percent-encoding that OAuth uses for URLs, form bodies, signature base strings and headers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DotNetOpenAuth
{
    public static class HttpUtility
    {
        /// <summary>
        /// Parses "a=1&amp;b=x+y" (a leading '?' or '#' is skipped) into its decoded name/value
        /// pairs; a name without '=' gets an empty value.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection();
            if (string.IsNullOrEmpty(query))
                return result;
            if (query[0] == '?' || query[0] == '#')
                query = query.Substring(1);

            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result.Add(Decode(name), Decode(value));
            }
            return result;
        }

        internal static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        /// <summary>
        /// RFC 3986 percent-encoding of the UTF-8 bytes: only ALPHA, DIGIT and "-._~" stay as they are.
        /// </summary>
        internal static string Encode(string value)
        {
            if (value == null)
                return "";
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        internal static string ToQuery(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            return string.Join("&", parameters.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
        }

        /// <summary>
        /// Adds the parameters to the URL's query, after any it already has.
        /// </summary>
        internal static Uri AppendQuery(Uri url, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            string query = ToQuery(parameters);
            if (query.Length == 0)
                return url;
            var builder = new UriBuilder(url);
            string existing = builder.Query.TrimStart('?');
            builder.Query = existing.Length == 0 ? query : existing + "&" + query;
            return builder.Uri;
        }

        internal static string ReadResponse(WebRequest request)
        {
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
