/*
 * Exposes store, review, app activation and billing operations to page script under the binding
 * name velveto.store, each call delegating to the injected StoreFacade. Nearly every method
 * follows one pattern: it wraps the script callback with the controller's current context on the
 * calling thread, then starts a SecureThread at CoreAndUI priority that calls the facade and hands
 * the result to that callback. Failures are logged at end-user level and answered through the same
 * callback with a fallback value (an empty array, null or false), so the callback is still invoked
 * once on the error path. DownloadInvoice is the exception: it shows a save dialog on the calling
 * thread first, and only the download itself runs on the worker.
 */
using CefGlue;
using Ninject;
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Script reaches these methods under velveto.store using the name given in each
    /// JavascriptMethod attribute, so velveto.store.categories runs ListCategories and
    /// velveto.store.updatePlan runs ChangePlan.
    /// </summary>
    [JavascriptBinding("velveto.store")]
    class StoreHandler : JavascriptHandler , INativeHandler
    {
        #region properties

        /// <summary>
        /// Set by Ninject property injection; every worker thread below dereferences it, so it has
        /// to be in place before any script call runs.
        /// </summary>
        [Inject]
        public miriDor.Controller.API.Apps.StoreFacade StoreFacade { get; set; }
        

        #endregion

        #region methods


        #region categories
        /// <summary>
        /// Unlike most methods here it carries no NeedsAuthorization attribute. It returns at once;
        /// the categories arrive later through successCbk, or an empty Category array if the facade
        /// throws, so the script receives an array on both paths.
        /// </summary>
        [JavascriptMethod("categories", MethodExecution.Synchronized)]
        public void ListCategories(CefV8Value successCbk)
        {
            // The callback is bound to the context that is current on the calling thread before
            // the worker starts; the worker only uses this wrapper.
            var success = ObjectMapper.CreateJavascriptFunction(successCbk, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var categories = StoreFacade.GetCategories();
                    // Wrapping the array in an object[] passes the whole array as a single element
                    // of the callback's argument list.
                    success.Execute(new object[] { categories });
                    return;
                }
                catch (Exception ex)
                {
                    // The exception is logged, not rethrown, and the fallback reply below still
                    // invokes the callback.
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { new Entities.Category[0] });
                }

            }));

            // Start returns immediately, so the script call finishes before the facade call and
            // callback have run.
            tstarter.Start(TaskPrio.CoreAndUI);
        }
        #endregion

        #region app list

        /// <summary>
        /// Also has no authorization attribute; unlike categories, a failure replies with null
        /// instead of an empty array, so script must handle null here.
        /// </summary>
        [JavascriptMethod("all", MethodExecution.Synchronized)]
        public void ListApps(CefV8Value successCbk)
        {
            var success = ObjectMapper.CreateJavascriptFunction(successCbk, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
                {
                    try
                    {
                        StoreApp[] apps = StoreFacade.GetApps();
                        success.Execute(new object[] { apps });
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                        success.Execute(new object[] { null });
                    }

                }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        #endregion

        #region reviews
        /// <summary>
        /// appId is passed through unchanged to StoreFacade.GetReviews; the reviews arrive as one
        /// wrapped argument, or null on failure.
        /// </summary>
        [JavascriptMethod("loadReviews", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetReviews(int appId, CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    StoreAppReview[] reviews = StoreFacade.GetReviews(appId);
                    success.Execute(new object[] { reviews });
                    
                    return; 
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        [JavascriptMethod("updateReview", MethodExecution.Synchronized)]
        public void UpdateReviews(int appId, StoreAppReview review, CefV8Value callback)
        {
            // These checks run on the calling thread before any worker starts, so the facade is
            // reached only after they have passed. Going by their messages, the accepted rating
            // range is 0 to 5 inclusive.
            Utilities.APIRequires.GreaterEquals(0, review.rating, review.rating + " is an invalid rating. Negative ratings are not allowed");
            Utilities.APIRequires.LowerEquals(5, review.rating, review.rating + " is an invalid rating. Highest possible rating is 5.");
            // Title and comment are trimmed in place on the review object that is later sent to
            // the facade; null fields stay null.
            if (review.title != null)
                review.title = review.title.Trim();
            if (review.comment != null)
                review.comment = review.comment.Trim();

            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var updated = StoreFacade.UpdateReview(appId, review);
                    // Unlike the list methods, the facade result is passed without an object[]
                    // wrapper, and a failure replies with false.
                    success.Execute(updated);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(false);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }
        #endregion

        /// <summary>
        /// Whatever StoreFacade.GetAppUsage returns is passed to the callback unwrapped; a failure
        /// replies with null.
        /// </summary>
        [JavascriptMethod("getUsage", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetUsage(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var updated = StoreFacade.GetAppUsage();
                    success.Execute(updated);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }




        #region app activation / deactivation
        /// <summary>
        /// Both ids go to StoreFacade.ActivateApp; the callback receives its result, or false when
        /// it throws.
        /// </summary>
        [JavascriptMethod("activateApp", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void ActivateApp(int appId,int appVersionId, CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var updated = StoreFacade.ActivateApp(appId, appVersionId);
                    success.Execute(updated);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(false);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// Takes no callback, so the script gets no reply on success or failure; errors reach only
        /// the log.
        /// </summary>
        [JavascriptMethod("updateAppVersion", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void UpdateAppVersion(int appId, int appVersionId)
        {
            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    StoreFacade.UpdateAppVersion(appId, appVersionId);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// Same flow as ActivateApp but with the app id only; a failure replies with false.
        /// </summary>
        [JavascriptMethod("deactivateApp", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void DeactivateApp(int appId, CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var updated = StoreFacade.DeactivateApp(appId);
                    success.Execute(updated);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(false);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        #endregion

        #region billing
        /// <summary>
        /// Runs interactively on the calling thread: the save dialog and overwrite prompt block it,
        /// and only the download moves to a worker. No callback reports back to the script.
        /// </summary>
        [JavascriptMethod("downloadInvoice", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void DownloadInvoice(int invoiceId, DateTime transactionDate)
        {
            {
                // The default name comes from the transaction's month and year without zero
                // padding, so month 3 gives velvetoInvoice3_ followed by the year and .pdf.
                string saveFilename = "velvetoInvoice" + transactionDate.Month + '_' + transactionDate.Year + ".pdf";

                var dialog = new System.Windows.Forms.SaveFileDialog();
                dialog.AddExtension = true;
                dialog.FileName = saveFilename;
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                var result = dialog.ShowDialog();

                // Choosing No returns before any download starts; choosing Yes falls through to
                // the next check, which passes because result is still OK.
                if (result == System.Windows.Forms.DialogResult.OK && System.IO.File.Exists(dialog.FileName))
                {
                    var ov  = System.Windows.Forms.MessageBox.Show("File already exists, overwrite?", "File exists", System.Windows.Forms.MessageBoxButtons.YesNo);
                    if (ov == System.Windows.Forms.DialogResult.No)
                        return;
                }

                // Cancelling the dialog leaves result other than OK, so nothing is downloaded.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
                    {
                        // The path picked in the dialog and the invoiceId are handed to
                        // StoreFacade.DownloadInvoice on the worker.
                        StoreFacade.DownloadInvoice(invoiceId, dialog.FileName);                        
                        
                    }));

                    tstarter.Start(TaskPrio.CoreAndUI);
                }
            }
        }

        /// <summary>
        /// The invoices from StoreFacade.LoadPayments arrive as one wrapped argument, or null on
        /// failure.
        /// </summary>
        [JavascriptMethod("loadPaymentHistory", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void LoadPaymentHistory(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var invoices = StoreFacade.LoadPayments();
                    success.Execute(new object[] { invoices });
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// Follows the list pattern with StoreFacade.GetLatestAppVersion: wrapped result on
        /// success, null on failure.
        /// </summary>
        [JavascriptMethod("getLatestVersions", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetLatestVersions(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var versions = StoreFacade.GetLatestAppVersion();
                    success.Execute(new object[] { versions });                    
                    
                    return; 
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// token, last4 and cardType reach the facade exactly as received. The callback gets true
        /// when UpdatePayment returns without throwing and false otherwise, because no facade
        /// result is passed back here.
        /// </summary>
        [JavascriptMethod("updatePayment", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void UpdatePayment(string token, string last4, string cardType, CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                     StoreFacade.UpdatePayment(token, last4, cardType);
                    success.Execute(true);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(false);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// productId and currency are passed through to StoreFacade.UpdatePlan; success and failure
        /// are reported as true or false, the same way as UpdatePayment.
        /// </summary>
        [JavascriptMethod("updatePlan", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void ChangePlan(int productId, string currency, CefV8Value callback)
        {    
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    StoreFacade.UpdatePlan(productId, currency);
                    success.Execute(true);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(false);
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// The products are wrapped as a single callback argument, or null is sent on failure.
        /// </summary>
        [JavascriptMethod("getPlans", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetPlans(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var products = StoreFacade.GetProducts();
                    success.Execute(new object[] { products });
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// The caller's own product is passed to the callback without an object[] wrapper; a
        /// failure replies with null.
        /// </summary>
        [JavascriptMethod("getOwnPlan", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetOwnPlan(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var ownPlan = StoreFacade.GetOwnProduct();
                    success.Execute(ownPlan);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        /// <summary>
        /// The payment details are passed to the callback unwrapped; a failure replies with null.
        /// </summary>
        [JavascriptMethod("getPaymentDetails", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorizations.Authorization.CoreApi, false)]
        public void GetPaymentDetails(CefV8Value callback)
        {
            var success = ObjectMapper.CreateJavascriptFunction(callback, Controller.CurrentContext);

            var tstarter = new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    var details = StoreFacade.GetPaymentDetails();
                    success.Execute(details);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error in StoreHandler", ex, LogLevel.enduser, Severity.error);
                    success.Execute(new object[] { null });
                }

            }));

            tstarter.Start(TaskPrio.CoreAndUI);
        }

        #endregion

        #endregion
    }
}
