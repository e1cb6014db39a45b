/*
 * Describes one OAuth client registration of an app, stored in the appOauth table and keyed by
 * appNamespace and serviceName, and turns it into DotNetOpenAuth service descriptions. LoadFromXml
 * reads an app's OAuth configuration element and builds one entity per element child. The parent's
 * version attribute applies to every service it builds, and each service gets its credentials,
 * endpoints, an optional certificate and, for OAuth 2.0, scopes. Oauth1ServiceDescription and
 * Oauth2ServiceDescription read those stored fields back. Each throws unless oauthVersion matches
 * its protocol, so the version must be set before either getter is used.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OAuth;
using DotNetOpenAuth.OAuth.ChannelElements;
using DotNetOpenAuth.OAuth2;
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;
using miriDor.Utilities.Logging;

namespace miriDor.Model.Entities
{
    [PrimaryKey("appNamespace,serviceName", AutoIncrement = false)]
    [TableName("appOauth")]
    [ExplicitColumns]
    internal class AppOauthService : Entity
    {
        public enum OauthVersion
        {
            /// <summary>
            /// Indicates OAuth 1.0a and fetch unauthorized request token
            /// </summary>
            V10a = 1,

            /// <summary>
            /// Indicates OAuth 2.0
            /// </summary>
            V2 = 2        
        };

        /// <summary>
        /// LoadFromXml sets this from the signatureMethod attribute values plain, hmac and rsa.
        /// </summary>
        public enum OauthSignatureMethod
        {
            Plaintext = 1,

            HmacSha1 = 2,

            RsaSha1 = 3
        }

        [NotNull]
        [Column]
        public String appNamespace { get; set; }

        [Column]
        [NotNull]
        public String serviceName { get; set; }
        
        [DefaultValue("null")]
        [Column]
        public OauthVersion oauthVersion { get; set; }

        [Column]
        public string clientId { get; set; }

        [Column]
        public string clientSecret { get; set; }

        [Column]
        public OauthSignatureMethod signatureMethod { get; set; }

        [Column]
        public string requestUrl { get; set; }

        /// <summary>
        /// HTTP verb of the request-token endpoint, used only for OAuth 1.0a, where
        /// Oauth1ServiceDescription ORs it with AuthorizationHeaderRequest.
        /// </summary>
        [Column]
        public HttpDeliveryMethods requestMethod { get; set; }

        [Column]
        public string authorizationUrl { get; set; }

        [Column]
        public HttpDeliveryMethods authorizationMethod { get; set; }

        [Column]
        public string tokenUrl { get; set; }

        [Column]
        public HttpDeliveryMethods tokenMethod { get; set; }

        [Column]
        public string accessToken { get; set; }
        
        [Column]
        public string refreshToken { get; set; }

        [Column]
        public string accessTokenSecret { get; set; }

        [Column]
        public DateTime accessTokenExpirationDate { get; set; }

        /// <summary>
        /// LoadFromXml fills this from the Token node's expiresIn attribute; it stays 0 when that
        /// attribute is absent or blank.
        /// </summary>
        [Column]
        public int accessTokenExpirationDuration { get; set; }

        /// <summary>
        /// Not a [Column], so under ExplicitColumns NPoco does not persist it. LoadFromXml sets it
        /// only when the certificate attribute names an existing file.
        /// </summary>
        [Visibility(Visibility.Hidden)]
        public X509Certificate CustomCertificate { get; set; }

        /// <summary>
        /// Also not a column. Only OAuth 2.0 services get entries, one per Scope node, and the list
        /// stays null when there are none.
        /// </summary>
        [Visibility(Visibility.Hidden)]
        public List<AppOauthScope> scope { get; set; }

        [Visibility(Visibility.Hidden)]
        public ServiceProviderDescription Oauth1ServiceDescription
        {
            get
            {

                // The OAuth 1.0a description has no meaning for an OAuth 2.0 service, so the
                // getter refuses it rather than build endpoints from unrelated fields.
                if (this.oauthVersion != OauthVersion.V10a)
                {
                    throw new Exception("Request does not support Service description (OAuth 2.0 service!)");
                }

                ITamperProtectionChannelBindingElement signMethod = null;
                
                // Maps the stored enum to a DotNetOpenAuth signing element; the RsaSha1 case
                // creates no element in this getter.
                switch (this.signatureMethod)
                {
                    case OauthSignatureMethod.Plaintext:
                        signMethod = new PlaintextSigningBindingElement();
                        break;
                    case OauthSignatureMethod.HmacSha1:
                        signMethod = new HmacSha1SigningBindingElement();
                        break;
                    case OauthSignatureMethod.RsaSha1:
                        break;
                }

                // Each endpoint combines AuthorizationHeaderRequest with the configured verb, e.g.
                // requestMethod PostRequest gives AuthorizationHeaderRequest | PostRequest. A new
                // description is built on every get.
                ServiceProviderDescription result = new ServiceProviderDescription()
                    {
                        RequestTokenEndpoint = new MessageReceivingEndpoint(requestUrl, HttpDeliveryMethods.AuthorizationHeaderRequest | requestMethod),
                        UserAuthorizationEndpoint =
                            new MessageReceivingEndpoint(this.authorizationUrl, HttpDeliveryMethods.AuthorizationHeaderRequest | authorizationMethod),
                        AccessTokenEndpoint = new MessageReceivingEndpoint(this.tokenUrl, HttpDeliveryMethods.AuthorizationHeaderRequest | tokenMethod),
                        TamperProtectionElements = new ITamperProtectionChannelBindingElement[] { signMethod }
                    };

                return result;
            }
        }

        [Visibility(Visibility.Hidden)]
        public AuthorizationServerDescription Oauth2ServiceDescription
        {
            get
            {
                // Guards the same way as the OAuth 1.0a getter, in the opposite direction.
                if (this.oauthVersion != OauthVersion.V2)
                {
                    throw new Exception("Request does not support V2 Service description (OAuth 1.0a service!)");
                }

                // new Uri throws if authorizationUrl or tokenUrl is null or not an absolute URI.
                // requestUrl and the stored HTTP methods play no part for OAuth 2.0.
                AuthorizationServerDescription result = new AuthorizationServerDescription()
                    {
                        AuthorizationEndpoint = new Uri(authorizationUrl),
                        TokenEndpoint = new Uri(tokenUrl),
                        ProtocolVersion = ProtocolVersion.V20
                    };

                return result;
            }
        }



        /// <summary>
        /// Builds one service per child element of oauthNode, keyed by service name. A null node or
        /// one with no children yields an empty dictionary. A missing version, name or
        /// signatureMethod attribute throws a NullReferenceException.
        /// </summary>
        public static Dictionary<string, AppOauthService> LoadFromXml(string ns, XmlNode oauthNode)
        {

            //Check validity
            if (oauthNode == null || oauthNode.ChildNodes.Count == 0)
                return new Dictionary<string, AppOauthService>();
            
            Dictionary<string, AppOauthService> services = new Dictionary<string, AppOauthService>();

            // The version is read once from the parent element and applies to every child service.
            // The comparison ignores case, so "1.0A" is accepted.
            String versionRaw = oauthNode.Attributes["version"].Value;

            OauthVersion oVersion;

            if (versionRaw.ToLower().Equals("1.0a"))
                oVersion = OauthVersion.V10a;
            else if (versionRaw.ToLower().Equals("2.0"))
                oVersion = OauthVersion.V2;
            else
                throw new Exception("Invalid OAuth version: " + versionRaw);

            foreach (XmlNode node in oauthNode.ChildNodes)
            {
                // Text, whitespace and comment children are skipped; only elements become
                // services.
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                AppOauthService service = new AppOauthService();
                service.oauthVersion = oVersion;
                service.appNamespace = ns;

                // The name is required, and it becomes the dictionary key below.
                service.serviceName = node.Attributes["name"].Value;


                XmlAttribute attributeClientID = node.Attributes["clientIdentifier"];
                XmlAttribute attributeClientSecret = node.Attributes["clientSecret"];

                // Credentials are taken only as a pair; if either attribute is missing, both stay
                // null.
                if (attributeClientID != null && attributeClientSecret != null)
                {
                    service.clientId = attributeClientID.Value;
                    service.clientSecret = attributeClientSecret.Value;
                }

                // Required even for OAuth 2.0 services. Unlike the version, it is matched
                // case-sensitively in the switch below.
                String rawSignatureMethod = node.Attributes["signatureMethod"].Value;


                XmlAttribute certPath = node.Attributes["certificate"];
                if (certPath != null && !string.IsNullOrWhiteSpace(certPath.Value))
                {
                    // The certificate path is resolved relative to this app's folder under
                    // AppsFolder.
                    string fullCertPath = System.IO.Path.Combine(miriDor.Settings.Constants.AppsFolder, ns, certPath.Value);
                    if (System.IO.File.Exists(fullCertPath))
                    {
                        service.CustomCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromCertFile(fullCertPath);
                    }
                    else
                    {
                        // A missing file is only logged; loading continues and the service has no
                        // certificate.
                        Logger.Log("Custom certificate file " + fullCertPath + " for app " + ns + " was not found!", LogLevel.enduser, severity: Severity.error);
                    }
                }
                


                switch (rawSignatureMethod)
                {
                    case "plain":
                        service.signatureMethod = OauthSignatureMethod.Plaintext;
                        break;
                    case "hmac":
                        service.signatureMethod = OauthSignatureMethod.HmacSha1;
                        break;
                    case "rsa":
                        service.signatureMethod = OauthSignatureMethod.RsaSha1;
                        break;
                    default:
                        throw new Exception("Invalid OAuth signature method: " + rawSignatureMethod);
                }

                // Child names are compared case-sensitively. Any other name, including text or
                // comment nodes, is ignored.
                foreach (XmlNode configNode in node.ChildNodes)
                {
                    if (configNode.Name.Equals("Request"))
                    {
                        // Throwing here aborts the whole load, so no service from this element is
                        // returned.
                        if (oVersion == OauthVersion.V2)
                        {
                            throw new Exception("Request node is not supported by OAuth version 2!");
                        }

                        service.requestUrl = configNode.Attributes["url"].Value;
                        // On Request and Authorization nodes, url and method are both required. On
                        // Token only url is required.
                        service.requestMethod = GetMethodFromXml(configNode.Attributes["method"].Value);
                    }
                    else if (configNode.Name.Equals("Authorization"))
                    {
                        service.authorizationUrl = configNode.Attributes["url"].Value;
                        service.authorizationMethod = GetMethodFromXml(configNode.Attributes["method"].Value);
                    }
                    else if (configNode.Name.Equals("Token"))
                    {
                        service.tokenUrl = configNode.Attributes["url"].Value;

                        XmlAttribute method = configNode.Attributes["method"];
                        // Without a method, tokenMethod keeps the enum's default value.
                        if (method != null && !string.IsNullOrWhiteSpace(method.Value))
                            service.tokenMethod = GetMethodFromXml(method.Value);

                        XmlAttribute expiresIn = configNode.Attributes["expiresIn"];
                        if (expiresIn != null && !string.IsNullOrWhiteSpace(expiresIn.Value))
                            service.accessTokenExpirationDuration = int.Parse(expiresIn.Value);
                        
                    }
                    else if (configNode.Name.Equals("Scope"))
                    {
                        if (oVersion == OauthVersion.V10a)
                        {
                            throw new Exception("Scope node is not supported by OAuth version 1a!");
                        }
                        else
                        {
                            if (service.scope == null)
                                service.scope = new List<AppOauthScope>();
                            AppOauthScope newScope = new AppOauthScope();
                            newScope.appNamespace = service.appNamespace;
                            newScope.serviceName = service.serviceName;
                            // The element's text becomes the scope value. Each Scope node adds one
                            // row, linked to the service by namespace and name.
                            newScope.scope = configNode.InnerText;
                            service.scope.Add(newScope);
                        }
                    }
                }

                // Indexer assignment means a later element with a duplicate name silently replaces
                // an earlier one.
                services[service.serviceName] = service;

            }

            return services;
        }

        /// <summary>
        /// Maps a verb case-insensitively, e.g. "POST" gives PostRequest. Any other verb, including
        /// "delete", throws.
        /// </summary>
        private static HttpDeliveryMethods GetMethodFromXml(string xml)
        {
            switch (xml.ToLower())
            {
                case "get":
                    return HttpDeliveryMethods.GetRequest;
                case "post":
                    return HttpDeliveryMethods.PostRequest;
                case "head":
                    return HttpDeliveryMethods.HeadRequest;
                case "put":
                    return HttpDeliveryMethods.PutRequest;
                default:
                    throw new Exception("Invalid Oauth method: " + xml);
            }
            
        }



    }
}
