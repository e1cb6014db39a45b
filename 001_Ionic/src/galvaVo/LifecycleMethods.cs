using System;

using System.Collections.Specialized;
using System.Configuration;
using System.Net;

namespace galvaVo
{
    public class LifecycleMethods
    {
        /// <summary>
        /// Posts the values form-encoded. The machine name also goes into the URL path. The base URL
        /// is the appSettings key LifecycleUrl of the host program's config, if set.
        /// </summary>
        public static void SendPostData(NameValueCollection values)
        {

            var client = new WebClient();
            Byte[] response = client.UploadValues((ConfigurationManager.AppSettings["LifecycleUrl"] ?? "https://lifecycle.example/") + "api/user/0/" + Environment.MachineName + "/log", values);

        }
    }
}
