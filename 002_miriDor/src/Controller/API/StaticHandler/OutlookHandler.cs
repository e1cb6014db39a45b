using System;
using System.Windows;
using System.Windows.Forms;

using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Attributes;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Controller;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Callback;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using miriDor.Networking;
using miriDor.Networking.NetworkJsonParser;
using miriDor.Reporting;
using miriDor.Settings;
using miriDor.Update;
using miriDor.View.Windows;
using miriDor.View.ModernUI.UI.Account.Topics;
using miriDor.View.Windows.Communication;
using miriDor.Utilities.Wpf;
using miriDor.View.Windows.Feedback;
using miriDor.Controller.Session;
using miriDor.Model.Business;
using miriDor.Model.EntityCore;
using miriDor.Model.DataProvider;

using NPoco2;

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
            return (int) Math.Floor(miriDor.View.OutlookIntegration.OutlookInfo.OutlookVersion);
        }
    }
}
