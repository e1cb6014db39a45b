/*
 * Exposes Outlook information to script callers through a JavaScript binding. One synchronous
 * method reports whether a named feature is available, and another returns the Outlook major
 * version. Feature checks go to an injected application context, and the version is read from a
 * static Outlook info value. Its attributes also publish the entity type enum and map a shutdown
 * event to Outlook shutdown.
 */
using System;
using System.Windows;
using System.Windows.Forms;

using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using miriDor.Settings;
using miriDor.Model.EntityCore;
using miriDor.Model.DataProvider;


namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.outlook")]
    [JavascriptEnum("entityType", typeof(OutlookEntityType))]
    [EventBinding("shutdown", EventType.OutlookShutdown)]
    internal class OutlookHandler : JavascriptHandler
    {
        public const string FeatureCustomFolders = "customFolders";

        [Ninject.Inject]
        public IApplicationContext ApplicationContext { get; set; }

        [JavascriptMethod("supportsFeature", MethodExecution.Synchronized)]
        public bool SupportsFeature(string feature)
        {
            // Only the custom folders name is recognised, and any other string, including null,
            // falls through to false.
            switch (feature)
            {
                case FeatureCustomFolders:
                    return ApplicationContext.SupportsCustomFolders();
            }

            return false;
        }

        [JavascriptMethod("getVersion", MethodExecution.Synchronized)]
        public int GetOutlookVersion()
        {
            // Floor drops the fractional part, so a version value of 16.0 gives 16 and 14.5 gives
            // 14.
            return (int) Math.Floor(miriDor.View.OutlookIntegration.OutlookInfo.OutlookVersion);
        }
    }
}
