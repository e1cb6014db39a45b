/*
 * Data holder for an action attached to an alert, pairing an app namespace and description with a
 * V8 handler function and a URL.
 */
using CefGlue;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Exceptions;
using miriDor.Model.ApiEntities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Model.Entities;
using Ninject;
using miriDor.Controller.API.Apps;
using miriDor.Model.DataProvider;
using DotNetOpenAuth.Messaging;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Controller.API.Oauth;
using miriDor.Controller.Events;
using miriDor.Event.Core;

namespace miriDor.Controller.API
{
    /// <summary>
    /// Plain settable properties with an empty constructor, so instances are filled through object
    /// initializers, as the alert raised by AppHandler does.
    /// </summary>
    internal class CustomAction : PlainObject, INativeHandler
    {
        public CustomAction()
        {

        }

        public string appNamespace { get; set; }

        public string description { get; set; }

        /// <summary>
        /// Kept as a raw V8 value; AppHandler stores a native function created with
        /// CefV8Value.CreateFunction here.
        /// </summary>
        public CefV8Value eventHandler { get; set; }

        public string url { get; set; }
    }
}
