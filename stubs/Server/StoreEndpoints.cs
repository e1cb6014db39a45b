// Stand-in for the product's web service (see Program.cs): registration and login of users, the
// store (catalogue, categories, ratings), each user's apps (activation, versions), plans, payment
// details and invoices, the add-in's version check and the downloads of packages and updates.
// Users, installs, ratings and payments live in memory. Billing never charges: a paid app stays
// unpaid (its download answers 402 and it cannot be activated) until a test marks it paid with
// POST /test/user/{id}/paid/{appId}. The service mails the registration token; here the mail
// waits in an outbox (GET /test/mail) for whoever delivers it. GET /test/user/{id} shows a user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class StoreEndpoints
    {
        private class User
        {
            public int Id;
            public string Email, FirstName, LastName, HostName, Password, Token, ClientVersion;
            public bool Confirmed, Subscribed, Migrated;
            public JObject Payment;
            public int? PlanId;
            public string PlanCurrency;
            public readonly Dictionary<int, Install> Installs = new Dictionary<int, Install>();
            public readonly Dictionary<int, DateTime> Paid = new Dictionary<int, DateTime>();
        }

        private class Install
        {
            public int VersionId;
            public bool Active;
            public DateTime InstalledAt;
        }

        private class Review
        {
            public int UserId, Rating;
            public string UserName, Title, Comment;
            public DateTime CreatedAt;
        }

        private readonly object sync = new object();
        private Catalogue catalogue;
        private readonly List<User> users = new List<User>();
        private readonly Dictionary<int, List<Review>> reviews = new Dictionary<int, List<Review>>();
        private readonly List<JObject> outbox = new List<JObject>();
        // Download keys handed out with the catalogue: key -> (user, app id)
        private readonly Dictionary<string, KeyValuePair<User, int>> downloads = new Dictionary<string, KeyValuePair<User, int>>();

        public void Register(WebServer server)
        {
            string folder;
            server.Options.TryGetValue("catalogue", out folder);
            catalogue = new Catalogue(folder);

            server.Map("POST", "/api/user/register", Register);
            server.Map("POST", "/api/user/{id}/{host}/confirm/{token}", Confirm);
            server.Map("PUT", "/api/user/login", Authed(Login));
            server.Map("POST", "/api/user/migrate", Authed(Migrate));
            server.Map("GET", "/api/app", Authed(Apps));
            server.Map("GET", "/api/category", Authed(Categories));
            server.Map("GET", "/api/app/{appId}/rating", Authed(Reviews));
            server.Map("POST", "/api/app/{appId}/rating", Authed(Rate));
            server.Map("GET", "/api/user/apps", Authed(Usage));
            server.Map("GET", "/api/user/apps/latest", Authed(Latest));
            server.Map("POST", "/api/user/apps", Authed(Activate));
            server.Map("PUT", "/api/user/apps", Authed(UpdateVersion));
            server.Map("DELETE", "/api/user/apps", Authed(Deactivate));
            server.Map("GET", "/api/product", Authed(Products));
            server.Map("GET", "/api/user/plan", Authed(OwnPlan));
            server.Map("POST", "/api/user/plan", Authed(ChoosePlan));
            server.Map("GET", "/api/user/payment", Authed((c, r, u) => WebServer.ReplyJson(c, u.Payment ?? new JObject { { "token", null }, { "last4", null }, { "cardType", null } })));
            server.Map("PUT", "/api/user/payment", Authed((c, r, u) => { u.Payment = Body(c); WebServer.ReplyJson(c, new { success = true }); }));
            server.Map("GET", "/api/user/invoice", Authed((c, r, u) => WebServer.ReplyJson(c, Invoices(u))));
            server.Map("GET", "/api/user/invoice/{invoiceId}", Authed(InvoiceDocument));
            server.Map("GET", "/api/yasoonversion/latest", Authed(LatestVersion));
            server.Map("GET", "/api/package/{key}", DownloadPackage);
            server.Map("GET", "/api/update/{file}", DownloadUpdate);
            server.Map("GET", "/test/mail", (c, r) => { lock (sync) WebServer.ReplyJson(c, outbox); });
            server.Map("GET", "/test/user/{id}", (c, r) => { lock (sync) WebServer.ReplyJson(c, Find(r.Groups["id"].Value)); });
            server.Map("POST", "/test/user/{id}/paid/{appId}", MarkPaid);
        }

        #region users
        /// <summary>A new user (or a new token for an unconfirmed address); the token goes to the outbox.</summary>
        private void Register(HttpListenerContext context, Match route)
        {
            JObject body = Body(context);
            string email = (string)body["email"];
            if (String.IsNullOrWhiteSpace(email))
            {
                WebServer.ReplyJson(context, new { success = false, errorCode = 1, error = "The e-mail address is missing" });
                return;
            }
            lock (sync)
            {
                User user = users.FirstOrDefault(u => u.Email == email && !u.Confirmed);
                if (user == null)
                {
                    user = new User { Id = users.Count + 1, Email = email };
                    users.Add(user);
                }
                user.FirstName = (string)body["firstName"];
                user.LastName = (string)body["lastName"];
                user.HostName = (string)body["hostName"];
                user.Subscribed = (bool?)body["subscribe"] ?? false;
                user.Token = NewKey().Substring(0, 8);
                outbox.Add(new JObject { { "to", email }, { "subject", "IPM.SocialAddin.RegisterToken" }, { "body", user.Token }, { "userId", user.Id } });
                WebServer.ReplyJson(context, new { success = true, id = user.Id.ToString() });
            }
        }

        /// <summary>The right token confirms the user, who gets the password the add-in signs with.</summary>
        private void Confirm(HttpListenerContext context, Match route)
        {
            lock (sync)
            {
                User user = Find(route.Groups["id"].Value);
                if (user == null || user.Token == null || user.Token != Uri.UnescapeDataString(route.Groups["token"].Value))
                {
                    WebServer.ReplyJson(context, new { success = false, errorCode = 2, error = "The token is not valid" });
                    return;
                }
                user.Confirmed = true;
                user.Token = null;
                user.HostName = Uri.UnescapeDataString(route.Groups["host"].Value);
                user.Password = NewKey();
                WebServer.ReplyJson(context, new { success = true, password = user.Password });
            }
        }

        private void Login(HttpListenerContext context, Match route, User user)
        {
            JObject body = Body(context);
            if (body["currentVersion"] != null)
                user.ClientVersion = (string)body["currentVersion"];
            if (body["hostName"] != null)
                user.HostName = (string)body["hostName"];
            WebServer.ReplyJson(context, new { success = true });
        }

        private void Migrate(HttpListenerContext context, Match route, User user)
        {
            user.HostName = (string)Body(context)["hostName"] ?? user.HostName;
            user.Migrated = true;
            WebServer.ReplyJson(context, new { success = true });
        }

        /// <summary>
        /// The header userAuthToken is Base64 of "id:hostName:password" (or "id:password", as the
        /// beta migration signs); a confirmed user with that id and password is the caller, else 401.
        /// </summary>
        private WebServer.Handler Authed(Action<HttpListenerContext, Match, User> handler)
        {
            return (context, route) =>
            {
                User user = null;
                try
                {
                    string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers["userAuthToken"] ?? "")).Split(':');
                    lock (sync)
                        user = Find(parts[0]);
                    if (user != null && (!user.Confirmed || parts.Length < 2 || user.Password != parts[parts.Length - 1]))
                        user = null;
                }
                catch (FormatException)
                {
                }
                if (user == null)
                {
                    WebServer.Reply(context, 401, "text/plain", "Unknown user or wrong password");
                    return;
                }
                lock (sync)
                    handler(context, route, user);
            };
        }

        private User Find(string id)
        {
            return users.FirstOrDefault(u => u.Id.ToString() == id);
        }
        #endregion

        #region store
        private void Apps(HttpListenerContext context, Match route, User user)
        {
            WebServer.ReplyJson(context, catalogue.Packages.Select(p => StoreApp(context, p, user)).ToList());
        }

        /// <summary>A package as the store lists it; its download URL is a key for this user.</summary>
        private JObject StoreApp(HttpListenerContext context, Catalogue.Package package, User user)
        {
            List<Review> appReviews = ReviewsOf(package.Id);
            string key = NewKey();
            downloads[key] = new KeyValuePair<User, int>(user, package.Id);
            return new JObject
            {
                { "id", package.Id },
                { "appNamespace", package.Namespace },
                { "name", package.Title },
                { "rating", appReviews.Count == 0 ? 0 : appReviews.Average(r => r.Rating) },
                { "ratingCount", appReviews.Count },
                { "categories", new JArray(catalogue.Categories().Select((c, i) => new { c, i }).Where(x => x.c == package.Category).Select(x => new JObject { { "category", x.i + 1 } })) },
                { "currentVersion", new JObject
                    {
                        { "id", package.VersionId },
                        { "version", package.Version },
                        { "downloadUrl", BaseUrl(context) + "/api/package/" + key },
                        { "fileHash", package.Hash },
                        { "releasedAt", package.ReleasedAt },
                        { "descriptions", new JArray(new JObject { { "language", "en" }, { "shortDescription", package.Description }, { "longDescription", package.Description } }) },
                        { "status", 1 }
                    }
                }
            };
        }

        private void Categories(HttpListenerContext context, Match route, User user)
        {
            WebServer.ReplyJson(context, catalogue.Categories().Select((name, i) => new
            {
                id = i + 1,
                name = name,
                descriptions = new[] { new { language = "en", name = name, description = name } }
            }));
        }

        private void Reviews(HttpListenerContext context, Match route, User user)
        {
            Catalogue.Package package = catalogue.ById(int.Parse(route.Groups["appId"].Value));
            if (package == null)
            {
                WebServer.Reply(context, 404, "text/plain", "No app " + route.Groups["appId"].Value);
                return;
            }
            WebServer.ReplyJson(context, ReviewsOf(package.Id).OrderByDescending(r => r.CreatedAt).Select(r => new
            {
                rating = r.Rating, title = r.Title, comment = r.Comment, userName = r.UserName, createdAt = r.CreatedAt, userId = r.UserId
            }));
        }

        /// <summary>A user's review of an app replaces the user's earlier one.</summary>
        private void Rate(HttpListenerContext context, Match route, User user)
        {
            Catalogue.Package package = catalogue.ById(int.Parse(route.Groups["appId"].Value));
            JObject body = Body(context);
            int rating = (int?)body["rating"] ?? -1;
            if (package == null || rating < 0 || rating > 5)
            {
                WebServer.Reply(context, package == null ? 404 : 400, "text/plain", package == null ? "No app " + route.Groups["appId"].Value : "A rating is 0 to 5");
                return;
            }
            List<Review> appReviews = ReviewsOf(package.Id);
            appReviews.RemoveAll(r => r.UserId == user.Id);
            appReviews.Add(new Review
            {
                UserId = user.Id, Rating = rating, Title = (string)body["title"], Comment = (string)body["comment"],
                UserName = ((user.FirstName ?? "") + " " + (user.LastName ?? "")).Trim(), CreatedAt = DateTime.UtcNow
            });
            WebServer.ReplyJson(context, new { success = true });
        }

        private List<Review> ReviewsOf(int appId)
        {
            if (!reviews.ContainsKey(appId))
                reviews[appId] = new List<Review>();
            return reviews[appId];
        }
        #endregion

        #region the user's apps
        /// <summary>The apps the user may run (free ones and paid-for ones) and the user's installs.</summary>
        private void Usage(HttpListenerContext context, Match route, User user)
        {
            WebServer.ReplyJson(context, new
            {
                allowedAppCount = catalogue.Packages.Count(p => MayUse(user, p)),
                activeAppCount = user.Installs.Values.Count(i => i.Active),
                usedApps = user.Installs.Where(i => catalogue.ById(i.Key) != null).Select(i =>
                {
                    Catalogue.Package package = catalogue.ById(i.Key);
                    return new
                    {
                        user = user.Id,
                        app = new { id = package.Id, appNamespace = package.Namespace, name = package.Title },
                        appVersion = new { id = i.Value.VersionId },
                        isActive = i.Value.Active,
                        installedAt = i.Value.InstalledAt,
                        validUntil = package.Price > 0 ? user.Paid[package.Id].AddMonths(1) : DateTime.MaxValue
                    };
                })
            });
        }

        /// <summary>The current version of every app the user has installed.</summary>
        private void Latest(HttpListenerContext context, Match route, User user)
        {
            WebServer.ReplyJson(context, user.Installs.Keys.Select(catalogue.ById).Where(p => p != null).Select(p =>
            {
                string key = NewKey();
                downloads[key] = new KeyValuePair<User, int>(user, p.Id);
                return new
                {
                    id = p.VersionId, appId = p.Id, appNamespace = p.Namespace, version = p.Version, coreVersionId = 0,
                    releasedAt = p.ReleasedAt, downloadUrl = BaseUrl(context) + "/api/package/" + key, fileHash = p.Hash
                };
            }));
        }

        private void Activate(HttpListenerContext context, Match route, User user)
        {
            JObject body = Body(context);
            Catalogue.Package package = catalogue.ById((int?)body["appId"] ?? 0);
            string refusal = package == null ? "Unknown app" : !MayUse(user, package) ? "The app is not paid" : null;
            if (refusal == null)
            {
                Install install;
                if (!user.Installs.TryGetValue(package.Id, out install))
                    user.Installs[package.Id] = install = new Install { InstalledAt = DateTime.UtcNow };
                install.VersionId = (int?)body["versionId"] ?? package.VersionId;
                install.Active = true;
            }
            Result(context, refusal);
        }

        private void UpdateVersion(HttpListenerContext context, Match route, User user)
        {
            JObject body = Body(context);
            Install install;
            bool known = user.Installs.TryGetValue((int?)body["appId"] ?? 0, out install);
            if (known)
                install.VersionId = (int?)body["versionId"] ?? install.VersionId;
            Result(context, known ? null : "The app is not installed");
        }

        private void Deactivate(HttpListenerContext context, Match route, User user)
        {
            Install install;
            bool known = user.Installs.TryGetValue((int?)Body(context)["appId"] ?? 0, out install);
            if (known)
                install.Active = false;
            Result(context, known ? null : "The app is not installed");
        }

        private static bool MayUse(User user, Catalogue.Package package)
        {
            return package.Price <= 0 || user.Paid.ContainsKey(package.Id);
        }

        /// <summary>The package for a download key; a paid app only once it is paid.</summary>
        private void DownloadPackage(HttpListenerContext context, Match route)
        {
            KeyValuePair<User, int> download;
            Catalogue.Package package;
            lock (sync)
            {
                if (!downloads.TryGetValue(route.Groups["key"].Value, out download))
                {
                    WebServer.Reply(context, 404, "text/plain", "Unknown download");
                    return;
                }
                package = catalogue.ById(download.Value);
                if (!MayUse(download.Key, package))
                {
                    WebServer.Reply(context, 402, "text/plain", package.Title + " is not paid");
                    return;
                }
            }
            SendFile(context, package.File, "application/zip");
        }
        #endregion

        #region plans, payment, invoices
        /// <summary>Every paid app is a product, billed monthly at its price.</summary>
        private void Products(HttpListenerContext context, Match route, User user)
        {
            WebServer.ReplyJson(context, catalogue.Packages.Where(p => p.Price > 0).Select(Product));
        }

        private static object Product(Catalogue.Package package)
        {
            return new
            {
                id = package.Id, name = package.Title, recurrence = 1,
                prices = new[] { new { currency = package.Currency, currencySymbol = package.Currency == "EUR" ? "€" : package.Currency == "USD" ? "$" : package.Currency, price = package.Price } }
            };
        }

        private void OwnPlan(HttpListenerContext context, Match route, User user)
        {
            Catalogue.Package package = user.PlanId.HasValue ? catalogue.ById(user.PlanId.Value) : null;
            WebServer.ReplyJson(context, package == null ? new object[0] : new object[] { new { id = package.Id, name = package.Title, currency = user.PlanCurrency } });
        }

        /// <summary>The plan is chosen; billing does not charge it, so the app stays unpaid.</summary>
        private void ChoosePlan(HttpListenerContext context, Match route, User user)
        {
            JObject body = Body(context);
            int productId;
            int.TryParse((string)body["productId"], out productId);
            Catalogue.Package package = catalogue.ById(productId);
            if (package == null || package.Price <= 0 || package.Currency != (string)body["currency"])
            {
                WebServer.Reply(context, 400, "text/plain", "No product " + body["productId"] + " in " + body["currency"]);
                return;
            }
            user.PlanId = package.Id;
            user.PlanCurrency = package.Currency;
            WebServer.ReplyJson(context, new { success = true });
        }

        /// <summary>One invoice per paid app, for its price, dated when it was paid.</summary>
        private List<JObject> Invoices(User user)
        {
            return user.Paid.OrderBy(p => p.Value).Select(p =>
            {
                Catalogue.Package package = catalogue.ById(p.Key);
                return new JObject
                {
                    { "id", package.Id }, { "description", package.Title + ", 1 month" }, { "transactionDate", p.Value },
                    { "chargedAmount", package.Price }, { "currency", package.Currency }, { "product", JObject.FromObject(Product(package)) }
                };
            }).ToList();
        }

        private void InvoiceDocument(HttpListenerContext context, Match route, User user)
        {
            JObject invoice = Invoices(user).FirstOrDefault(i => (string)i["id"] == route.Groups["invoiceId"].Value);
            if (invoice == null)
            {
                WebServer.Reply(context, 404, "text/plain", "No invoice " + route.Groups["invoiceId"].Value);
                return;
            }
            WebServer.Reply(context, 200, "application/pdf", "%PDF-1.1\n% Invoice " + invoice["id"] + " to " + user.Email + ": " + invoice["description"] + ", " + invoice["chargedAmount"] + " " + invoice["currency"] + "\n%%EOF\n");
        }

        /// <summary>Only a test calls this: the app counts as paid from now on.</summary>
        private void MarkPaid(HttpListenerContext context, Match route)
        {
            lock (sync)
            {
                User user = Find(route.Groups["id"].Value);
                Catalogue.Package package = catalogue.ById(int.Parse(route.Groups["appId"].Value));
                if (user == null || package == null)
                {
                    WebServer.Reply(context, 404, "text/plain", "Unknown user or app");
                    return;
                }
                user.Paid[package.Id] = DateTime.UtcNow;
                WebServer.ReplyJson(context, new { success = true });
            }
        }
        #endregion

        #region updates of the add-in
        private void LatestVersion(HttpListenerContext context, Match route, User user)
        {
            Catalogue.Update latest = null;
            foreach (Catalogue.Update update in catalogue.Updates)
                if (latest == null || new Version(update.Version) > new Version(latest.Version))
                    latest = update;
            if (latest == null)
            {
                WebServer.Reply(context, 404, "text/plain", "No update in the catalogue");
                return;
            }
            WebServer.ReplyJson(context, new
            {
                id = catalogue.Updates.IndexOf(latest) + 1, version = latest.Version,
                updateUrl = BaseUrl(context) + "/api/update/" + Path.GetFileName(latest.File), fileHash = latest.Hash, createdAt = latest.CreatedAt
            });
        }

        private void DownloadUpdate(HttpListenerContext context, Match route)
        {
            Catalogue.Update update = catalogue.Updates.FirstOrDefault(u => Path.GetFileName(u.File) == route.Groups["file"].Value);
            if (update == null)
                WebServer.Reply(context, 404, "text/plain", "No update " + route.Groups["file"].Value);
            else
                SendFile(context, update.File, "application/zip");
        }
        #endregion

        private static void Result(HttpListenerContext context, string error)
        {
            WebServer.ReplyJson(context, new { success = error == null, errorCode = error == null ? 0 : 1, error = error });
        }

        private static JObject Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return text.Trim().Length == 0 ? new JObject() : JObject.Parse(text);
            }
        }

        private static string BaseUrl(HttpListenerContext context)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority);
        }

        private static void SendFile(HttpListenerContext context, string file, string contentType)
        {
            byte[] bytes = File.ReadAllBytes(file);
            context.Response.StatusCode = 200;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
