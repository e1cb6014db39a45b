/*
 * Runs a one-time post-upgrade step. It records the machine name in the user parameters and
 * reports it to the host's /user/migrate endpoint, using a header built from the stored
 * credentials. A failed reply or an exception starts a background retry that waits a minute, then
 * repeats the call. Each retry schedules another one on failure, so the retries continue until one
 * call succeeds.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using miriDor.Settings;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Upgrade
{
    class MigrationFromBeta : IUpgradeMigration
    {
        private UserParameters param;

        public MigrationFromBeta(UserParameters param)
        {
            this.param = param;
        }

        /// <summary>
        /// Acts only for PostDbUpgrade; any other upgrade type returns without work.
        /// </summary>
        public void ExecuteMigration(UpgradeType type)
        {
            if (type == UpgradeType.PostDbUpgrade)
            {
                // Set before the request, so the parameter is stored even if the call fails.
                param["user.hostName"] = Environment.MachineName;

                string content = JsonConvert.SerializeObject(new { hostName = Environment.MachineName });

                try
                {
                    var request = GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/migrate", "POST", content, param, "application/json");
                    using (var response = request.GetResponse())
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        var result = JsonConvert.DeserializeObject<Controller.RestServices.RestResult>(stream.ReadToEnd());
                        if (!result.success)
                        {
                            Logger.Log("Error during migration call! " + result.error, LogLevel.enduser, false, Severity.error);
                            // The retry runs on a separate task, so this method returns without
                            // waiting for it.
                            Task.Factory.StartNew(() => ExecuteMigrationAgain());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error during migration!", ex, LogLevel.enduser, Severity.error);
                    Task.Factory.StartNew(() => ExecuteMigrationAgain());
                }
            }
        }

        /// <summary>
        /// Each round blocks its thread for 60000 ms, one minute, before calling. The reply is read
        /// dynamically, and a failure or exception schedules the next round, with no limit on the
        /// count.
        /// </summary>
        private void ExecuteMigrationAgain()
        {
            Thread.Sleep(60000);

            string content = JsonConvert.SerializeObject(new { hostName = Environment.MachineName });

            try
            {
                var request = GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/migrate", "POST", content, param, "application/json");
                using (var response = request.GetResponse())
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    dynamic result = JsonConvert.DeserializeObject(stream.ReadToEnd());

                    if (!result.success)
                    {
                        Logger.Log("Error during migration call! " + result.error);
                        Task.Factory.StartNew(() => ExecuteMigrationAgain());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error during migration!", ex, LogLevel.enduser, Severity.error);
                Task.Factory.StartNew(() => ExecuteMigrationAgain());
            }
        }

        #region helper methods
        /// <summary>
        /// Builds a request with caching disabled and the userAuthToken header. For POST, PUT,
        /// PATCH or DELETE with content, the UTF-8 body is written here, so callers only read the
        /// response; otherwise the length is set to 0.
        /// </summary>
        private HttpWebRequest GetAuthWebServiceRequest(string address, string method, string content, UserParameters param, string contentType = "application/json")
        {
            var uri = new Uri(address);
            var result = WebRequest.Create(uri) as HttpWebRequest;
            result.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);

            string userAuthToken = CalculateUserAuthToken(param);

            result.Headers.Add("userAuthToken", userAuthToken);
            result.Method = method;
            result.ContentType = contentType;

            if (content != null && (method == "POST" || method == "PUT" || method == "PATCH" || method == "DELETE"))
            {
                byte[] postData = Encoding.UTF8.GetBytes(content);
                result.ContentLength = postData.Length;
                using (Stream reqStream = result.GetRequestStream())
                {
                    reqStream.Write(postData, 0, postData.Length);
                    reqStream.Close();
                }
            }
            else
                result.ContentLength = 0;

            return result;
        }

        private string CalculateUserAuthToken(UserParameters param)
        {
            return CalculateUserAuthToken(param["user.id"], param["user.password"]);
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes of userId, a colon and the password; for example, id "u1" and
        /// password "p" encode the text "u1:p".
        /// </summary>
        private string CalculateUserAuthToken(string userId, string password)
        {
            var str = userId + ":" + password;
            var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
            return auth;
        }
        #endregion
    }
}
