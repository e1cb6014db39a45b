/*
 * Describes a web call from script through a named OAuth service: URL, method, body, form data,
 * file and headers. It implements INativeHandler, which the mapper requires before setting
 * properties it treats as JavaScript-native. The success, error and callbackParameter properties
 * hold raw CefV8Value values.
 */
using System.Collections.Generic;
using miriDor.Settings;
using CefGlue;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class AppOAuthRequest : PlainObject, INativeHandler
    {
        public string url { get; set; }

        public string oauthServiceName { get; set; }

        public WebRequestMethod type { get; set; }

        public string data { get; set; }

        public FormData[] formData { get; set; }

        public FileHandle file { get; set; } 

        public Dictionary<string, string> headers { get; set; }

        public CefV8Value success { get; set; }

        public CefV8Value error { get; set; }

        public CefV8Value callbackParameter { get; set; } 
    }
}
