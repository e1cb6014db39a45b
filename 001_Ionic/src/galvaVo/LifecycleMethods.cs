using System;

using System.Collections.Specialized;
using System.Net;

namespace galvaVo
{
    public class LifecycleMethods
    {
        /// <summary>
        /// Posts the values form-encoded. The machine name also goes into the URL path.
        /// </summary>
        public static void SendPostData(NameValueCollection values)
        {

            var client = new WebClient();
            Byte[] response = client.UploadValues("https://lifecycle.example/api/user/0/" + Environment.MachineName + "/log", values);

        }
    }
}
