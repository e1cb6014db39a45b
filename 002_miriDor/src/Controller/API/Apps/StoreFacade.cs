/*
 * Client-side access to the app store web service. Every method except DownloadApp builds an
 * authenticated request through RestUtil.GetAuthWebServiceRequest against the store host URL,
 * using the stored UserParameters, and blocks on GetResponse. Where a result is expected, the
 * method reads the whole body and deserializes it with Json.NET. DownloadApp instead fetches an
 * app package, checks its SHA-1 against the expected hash, verifies that every archive entry stays
 * under the apps folder, extracts it and returns the path of the app's XML manifest.
 * HttpWebRequest reports non-success HTTP statuses as a WebException from GetResponse; only
 * DownloadApp catches exceptions, raising an alert and rethrowing.
 */
namespace miriDor.Controller.API.Apps
{
    using System;
    using System.Linq;
    using System.IO;
    using miriDor.Controller.API.Entities;
    using miriDor.Settings;
    using miriDor.Utilities;
    using System.Net;
    using Newtonsoft.Json;
    using miriDor.Controller.API.StaticHandler;
    using miriDor.Controller.RestServices;

    class StoreFacade
    {
        /// <summary>
        /// Set only in the constructor and passed to the request builder on every call, so one
        /// instance always talks to the server as the same user.
        /// </summary>
        private UserParameters userParameters { get; set; }

        public StoreFacade(UserParameters param) {
            userParameters = param;
        }

        /// <summary>
        /// Downloads, validates and unpacks the package of app.currentVersion, then returns the
        /// manifest path. Any failure inside, from the download to the missing manifest, raises a
        /// UI error alert and is rethrown wrapped with the app namespace, with the cause kept as
        /// InnerException.
        /// </summary>
        public string DownloadApp(StoreApp app)
        {
            try
            {
                WebClient wc = new WebClient();

                // GetTempFileName creates a unique empty file, which DownloadFile then overwrites
                // with the package.
                string tempAppFile = System.IO.Path.GetTempFileName();
                wc.DownloadFile(app.currentVersion.downloadUrl, tempAppFile);

                // The comparison uses string.Equals, which is ordinal and case-sensitive, so the
                // expected hash must match the letter case and format returned by
                // FileUtil.GetSHA1Hash exactly.
                string hash = FileUtil.GetSHA1Hash(tempAppFile);

                if (!hash.Equals(app.currentVersion.fileHash))
                {
                    throw new Exception("App file hash could not be validated! (ns: " + app.appNamespace + " calc: " + hash + ")");
                }
                
                Ionic.Zip.ZipFile zipFile = new Ionic.Zip.ZipFile(tempAppFile);

                // The folder is made absolute and given a trailing separator so that a sibling
                // folder whose name only starts with the same text cannot pass the prefix test.
                // For example, with appsFolder C:\app\Apps\, an entry resolving to
                // C:\app\AppsOld\x fails the test.
                string appsFolder = Path.GetFullPath(Constants.AppsFolder);
                if (!appsFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    appsFolder += Path.DirectorySeparatorChar;
                }

                // All entries are checked before anything is extracted, so a single bad entry
                // aborts the install with nothing written. For example, with appsFolder
                // C:\app\Apps\, the entry ..\x.dll resolves to C:\app\x.dll, fails the prefix test
                // and throws.
                foreach (Ionic.Zip.ZipEntry entry in zipFile)
                {
                    string targetPath = Path.GetFullPath(Path.Combine(appsFolder, entry.FileName));
                    if (!targetPath.StartsWith(appsFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Archive entry " + entry.FileName + " points outside of the apps folder (ns: " + app.appNamespace + ")");
                    }
                }

                // Files left by an earlier install of the same app are replaced without prompting.
                zipFile.ExtractAll(Constants.AppsFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);

                // The package must contain <appNamespace>.xml at its root; otherwise the install
                // fails even though its files have already been extracted.
                string appFile = Path.Combine(Constants.AppsFolder, app.appNamespace + ".xml");

                if (!File.Exists(appFile))
                {
                    throw new Exception("Manifest file " + appFile + " was not found...");
                }

                return appFile;
            }
            catch (Exception ex)
            {
                AlertHandler.RaiseAlert(new Alert() { type = Settings.AlertType.error, message = UITexts.appCouldNotInstall });
                throw new Exception("An exception occurred while installing app " + app.appNamespace, ex);
            }
            
        }

        /// <summary>
        /// Fetches the store catalogue from /app. DateTimeZoneHandling.Local converts the date
        /// values to local time, and a body consisting of the JSON literal null yields null.
        /// </summary>
        public StoreApp[] GetApps()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/app", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreApp[] apps = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                apps = JsonConvert.DeserializeObject<StoreApp[]>(results, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            }

            return apps;
        }


        /// <summary>
        /// Categories are sorted by name on the client; a body that deserializes to null makes
        /// OrderBy throw.
        /// </summary>
        public Category[] GetCategories()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/category", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            Category[] categories = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();

                categories = JsonConvert.DeserializeObject<Category[]>(results).OrderBy(c => c.name).ToArray();
            }

            return categories;
        }

        /// <summary>
        /// The appId is placed into the path, so 42 gives &lt;host&gt;/app/42/rating, the same
        /// resource that UpdateReview posts to.
        /// </summary>
        public StoreAppReview[] GetReviews(int appId)
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(String.Format(Constants.VelvetoHostUrl + "/app/{0}/rating", appId), "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreAppReview[] reviews = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();                

                reviews = JsonConvert.DeserializeObject<StoreAppReview[]>(results, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            }

            return reviews;
        }

        /// <summary>
        /// The response body is never read, and true is returned whenever GetResponse does not
        /// throw, so a failure shows up as an exception and never as false.
        /// </summary>
        public bool UpdateReview(int appId, StoreAppReview review)
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(String.Format(Constants.VelvetoHostUrl + "/app/{0}/rating", appId), "POST", JsonConvert.SerializeObject(review), userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            { }

            return true;
        }

        /// <summary>
        /// Reads the user's app list from /user/apps, the resource that ActivateApp,
        /// UpdateAppVersion and DeactivateApp change with POST, PUT and DELETE.
        /// </summary>
        public StoreUsage GetAppUsage()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/apps", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreUsage usage = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                usage = JsonConvert.DeserializeObject<StoreUsage>(results, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            }

            return usage;
        }

        /// <summary>
        /// Returns the newest available versions for the user's apps exactly as the server lists
        /// them, with no filtering on the client.
        /// </summary>
        public StoreAppUpdate[] GetLatestAppVersion()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/apps/latest", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreAppUpdate[] apps = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                apps = JsonConvert.DeserializeObject<StoreAppUpdate[]>(results, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Local });
            }

            return apps;
            
        }

        /// <summary>
        /// Sends the card token with its last four digits and card type as a PUT; the reply is read
        /// and discarded.
        /// </summary>
        public void UpdatePayment(string token, string last4, string cardType)
        {
            var payment = new StorePaymentDetail { token = token, last4 = last4, cardType = cardType };

            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/payment", "PUT", JsonConvert.SerializeObject(payment), userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
            }
        }

        public void UpdatePlan(int productId, string currency)
        {
            // The JSON is built by hand and sends productId as a string. For example, productId 7
            // with currency EUR gives { "productId" :  "7", "currency" : "EUR"}.
            string data = "{ \"productId\" :  \"" + productId + "\", \"currency\" : \"" + currency + "\"}";

            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/plan", "POST", data, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Deserialized with default settings, so unlike GetApps its dates keep Json.NET's default
        /// time zone handling.
        /// </summary>
        public StoreProduct[] GetProducts()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/product", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreProduct[] products = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                products = JsonConvert.DeserializeObject<StoreProduct[]>(results);
            }

            return products;
        }

        /// <summary>
        /// The plan resource answers with an array and only its first element is kept; an empty
        /// array makes First throw InvalidOperationException.
        /// </summary>
        public StoreOwnProduct GetOwnProduct()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/plan", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreOwnProduct product = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();

                product = JsonConvert.DeserializeObject<StoreOwnProduct[]>(results).First();
            }

            return product;
        }

        /// <summary>
        /// Reads back the stored payment details that UpdatePayment writes.
        /// </summary>
        public StorePaymentDetail GetPaymentDetails()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/payment", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StorePaymentDetail details = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                details = JsonConvert.DeserializeObject<StorePaymentDetail>(results);
            }

            return details;
        }

        /// <summary>
        /// Lists the user's invoices, whose ids DownloadInvoice accepts.
        /// </summary>
        public StoreInvoice[] LoadPayments()
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/invoice", "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            StoreInvoice[] invoices = null;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                invoices = JsonConvert.DeserializeObject<StoreInvoice[]>(results);
            }

            return invoices;
        }

        /// <summary>
        /// Streams the invoice body to the given path in 4096-byte chunks, so the whole file is
        /// never held in memory; FileMode.Create overwrites any existing file there.
        /// </summary>
        internal void DownloadInvoice(int invoiceId, string path)
        {
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/invoice/" + invoiceId, "GET", null, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (var inStream = response.GetResponseStream())
            {
                var outStream = new FileStream(path, FileMode.Create);
                byte[] buffer = new byte[4096];
                int bytesRead = -1;

                // Read returns 0 only at the end of the stream, which ends the loop.
                while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outStream.Write(buffer, 0, bytesRead);
                }
                outStream.Close(); 
                inStream.Close();
            }
        }

        /// <summary>
        /// Registers the given app version for the user and returns the server's RestResult success
        /// flag, so a rejected request yields false while an HTTP error throws.
        /// </summary>
        internal bool ActivateApp(int appId, int appVersionId)
        {
            string data = JsonConvert.SerializeObject(new { appId= appId, versionId= appVersionId });
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/apps", "POST", data, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                RestResult result = JsonConvert.DeserializeObject<RestResult>(results);

                sr.Close();

                return result.success;
            }
        }

        /// <summary>
        /// Sends a DELETE whose JSON body carries only appId and returns the server's success flag.
        /// </summary>
        internal bool DeactivateApp(int appId)
        {
            string data = JsonConvert.SerializeObject(new { appId = appId });
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/apps", "DELETE", data, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                RestResult result = JsonConvert.DeserializeObject<RestResult>(results);

                sr.Close();

                return result.success;
            }
        }

        /// <summary>
        /// Switches the user's registered version of an app. Unlike ActivateApp, a false success
        /// flag becomes an exception carrying the server's error text.
        /// </summary>
        internal void UpdateAppVersion(int appId, int appVersionId)
        {
            string data = JsonConvert.SerializeObject(new { appId = appId, versionId = appVersionId });
            HttpWebRequest req = RestUtil.GetAuthWebServiceRequest(Constants.VelvetoHostUrl + "/user/apps", "PUT", data, userParameters, "application/json");
            var response = req.GetResponse() as HttpWebResponse;

            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                string results = sr.ReadToEnd();
                RestResult result = JsonConvert.DeserializeObject<RestResult>(results);

                sr.Close();

                if (!result.success)
                {
                    throw new Exception("Error while updating appusage on server: " +result.error);
                }

            }
        }
    }
}
