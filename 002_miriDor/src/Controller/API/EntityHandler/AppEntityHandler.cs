/*
 * Lets an App entity that calls in from JavaScript manage its own lifecycle, and each method
 * starts from the calling entity returned by GetCallerEntity. Activation first authorizes the app
 * and then activates it through AppFacade, while deactivation also removes the app's ribbon nodes
 * and publishes an unload event. Both then show a success alert built from the app title. Loading
 * hands script loading to the controller, and openHomepage opens the vendor URL on a background
 * thread.
 */
using NPoco;
using Ninject;
using System;
using System.Collections.Generic;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using System.Diagnostics;
using miriDor.Controller.API.StaticHandler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Events;

namespace miriDor.Controller.API.EntityHandler
{
    class AppEntityHandler : JavascriptEntityHandler<App>
    {
        [Inject]
        public AppFacade AppFacade { get; set; }

        [Inject]
        public IEventPublisher EventPublisher { get; set; }

        [Inject]
        public IRibbonRuntime ribbonRuntime { get; set; }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("getMissingAuthorizations", MethodExecution.Synchronized)]
        public List<AppAuthorization> GetMissingAuthorizations()
        {
            App caller = GetCallerEntity();
            return AppFacade.GetMissingAuthorization(caller.appNamespace);
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("activate", MethodExecution.Synchronized)]
        public void ActivateApp()
        {
            App caller = GetCallerEntity();

            // Authorization is granted before activation, so the app's authorizations are recorded
            // by the time ActivateApp runs for the same namespace.
            AppFacade.AuthorizeApp(caller.appNamespace);
            AppFacade.ActivateApp(caller.appNamespace);

            AlertHandler.RaiseAlert(new Alert() { type = AlertType.success, message = string.Format(UITexts.appActivated, caller.title) });
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("deactivate", MethodExecution.Synchronized)]
        public void DeactivateApp()
        {
            App caller = GetCallerEntity();

            AppFacade.DeactivateApp(caller.appNamespace);
            // Ribbon nodes registered under the app's namespace are removed before
            // AppUnloadedEvent is raised for that namespace.
            ribbonRuntime.UnregisterInstanceNodes(caller.appNamespace);
            EventPublisher.RaiseEvent(new AppUnloadedEvent(caller.appNamespace));
            AlertHandler.RaiseAlert(new Alert() { type = AlertType.success, message = string.Format(UITexts.appDeactivated, caller.title) });
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("load", MethodExecution.Synchronized)]
        public void LoadApp()
        {
            App caller = GetCallerEntity();
            Controller.LoadAppScripts(caller, true);
        }

        [JavascriptMethod("openHomepage", MethodExecution.Synchronized)]
        public void OpenHomepage()
        {
            App caller = GetCallerEntity();

            Uri homepage;
            // The URL is used only if, after trimming, it parses as an absolute URI with an http
            // or https scheme. A blank value, a relative address or a file: URI returns without
            // any alert.
            if (string.IsNullOrWhiteSpace(caller.vendorUrl)
                || !Uri.TryCreate(caller.vendorUrl.Trim(), UriKind.Absolute, out homepage)
                || (homepage.Scheme != Uri.UriSchemeHttp && homepage.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            // AbsoluteUri is the parsed, normalized form, so the trimmed and validated value is
            // what gets launched rather than the raw vendorUrl.
            string homepageUrl = homepage.AbsoluteUri;
            // Process.Start runs on a SecureThread at CoreAndUI priority, so this synchronized
            // call returns without waiting for the launch.
            SecureThread thread = new SecureThread(delegate()
            {
                System.Diagnostics.Process.Start(homepageUrl);
            });

            thread.Start(TaskPrio.CoreAndUI);
        }
    }
}
