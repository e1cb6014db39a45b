/*
 * Holds the state of one OAuth URL request: app namespace, service name and service, URL and
 * success callbacks as executable script functions, a local flag and a DotNetOpenAuth consumer
 * token manager. It derives from neither PlainObject nor Entity, so the object mapper does not map
 * it.
 */
using DotNetOpenAuth.OAuth.ChannelElements;
using miriDor.Model.Entities;
using miriDor.Controller.API.Core.Mapping;

namespace miriDor.Controller.API.Entities
{
    class OauthUrlRequest
    {
        public string AppNamespace { get; set; }
        public string ServiceName { get; set; }
        public IJavascriptExecutable UrlCallback { get; set; }
        public IJavascriptExecutable SuccessCallback { get; set; }
        public AppOauthService Service { get; set; }
        public bool IsLocal { get; set; }
        public IConsumerTokenManager TokenManager { get; set; }
    }
}
