/*
 * Describes an installed app as a row of the app table and builds one from its module XML.
 * LoadFromXml reads the ModulePrefs attributes first. It then reads Link elements for logos and
 * scripts, Require elements for the security policy and the first OAuth element. It throws
 * XmlException on the first missing required attribute. Only [Column] properties are stored;
 * scripts, authorizations, OAuth services and update state live only in memory.
 */
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// appNamespace is the table key and comes from the module XML, so the database does not
    /// generate it.
    /// </summary>
    [PrimaryKey("appNamespace",AutoIncrement=false)]
    [TableName("app")]
    [ExplicitColumns]
    class App : Entity
    {

        [Column]
        [Annotations.NotNull]
        public String appNamespace { get; set; }

        [Column]
        [Annotations.NotNull]
        public int id { get; set; }

        [Column]
        [Annotations.NotNull]
        public int versionId { get; set; }

        [Column]
        [Annotations.NotNull]
        public bool active { get; set; }

        [Column]
        [Annotations.NotNull]
        public String title { get; set; }

        [Column]
        [Annotations.NotNull]
        public string version { get; set; }

        [Column]
        [Annotations.NotNull]
        public string vendorUrl { get; set; }

        [Column]
        [Annotations.NotNull]
        public string description { get; set; }

        [Column]
        [Annotations.NotNull]
        public string iconFile { get; set; }

        [Column]
        [Annotations.NotNull]
        public string notificationIconFile { get; set; }

        [Column]
        [Annotations.NotNull]
        public string moduleFile { get; set; }

        /// <summary>
        /// Not a column: with ExplicitColumns only [Column] properties are read and written, so an
        /// App fetched from the table has this and the members below at their defaults.
        /// </summary>
        public bool IsAuthorized { get; set; }

        public string[] scriptFiles { get; set; }

        public List<AppAuthorization> authorizations { get; set; }

        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public Dictionary<string, AppOauthService> oauthServices { get; set; }

        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public string OldVersion { get; set; }

        /// <summary>
        /// Derived from OldVersion and true exactly when an old version string is held. Assigning
        /// false clears OldVersion and assigning true throws, so the flag can only be raised by
        /// setting OldVersion.
        /// </summary>
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public bool WasUpdated { 
            get {
                return (OldVersion != null);
            }
            set {
                if (value == true) throw new Exception("Cannot set this property to true, use oldVersion setter!");
                
                OldVersion = null;
            }
        }

        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public bool WasInstalled { get; set; }

        /// <summary>
        /// Returns the service under the first key in the dictionary's enumeration. Returns null
        /// when no OAuth services were loaded, as for a module without an OAuth element.
        /// </summary>
        public AppOauthService mainOauthService { get
        {
            if (oauthServices == null || oauthServices.Count == 0)
                return null;

            return oauthServices[oauthServices.Keys.First()];
        }}
               
        /// <summary>
        /// Compares namespace, title, version, vendor URL, description and both icon files; ids,
        /// active, moduleFile, scripts and authorizations are ignored. The icon paths use static
        /// String.Equals, so two nulls, as left when no logo Link exists, count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var a = obj as App;
            
            if (!this.appNamespace.Equals(a.appNamespace))
                return false;

            if (!this.title.Equals(a.title))
                return false;

            if (!this.version.Equals(a.version))
                return false;

            if (!this.vendorUrl.Equals(a.vendorUrl))
                return false;

            if (!this.description.Equals(a.description))
                return false;

            if (!String.Equals(this.iconFile, a.iconFile))
                return false;

            if (!String.Equals(this.notificationIconFile, a.notificationIconFile))
                return false;
            
            return true;
        }

        /// <summary>
        /// Example: a ModulePrefs with namespace "ns", id "7" and versionId "3" yields appNamespace
        /// "ns", id 7, versionId 3 and moduleFile set to the given path. Elements are found by tag
        /// name anywhere in the document.
        /// </summary>
        public static App LoadFromXml(string xmlFile)
        {
            var app = new App();

            var xmlDocument = new XmlDocument();
            
            xmlDocument.Load(xmlFile);

            var rootNode = xmlDocument.GetElementsByTagName("Module")[0];
            var nodes = xmlDocument.GetElementsByTagName("ModulePrefs");
            
            // Only the first ModulePrefs element is read; without one the load stops here.
            if (nodes == null || nodes.Count == 0)
                throw new XmlException("ModulePrefs element was not found in app xml!");
            
            var moduleNode = nodes[0];
            
            #region Module Prefs
            
            XmlAttribute attrNamespace = moduleNode.Attributes["namespace"];
            XmlAttribute attrTitle = moduleNode.Attributes["title"];
            XmlAttribute attrVendorUrl = moduleNode.Attributes["title_url"];
            XmlAttribute attrDescription = moduleNode.Attributes["description"];
            XmlAttribute attrVersion = moduleNode.Attributes["version"];
            XmlAttribute attrVelvetoId = moduleNode.Attributes["id"];
            XmlAttribute attrVersionId = moduleNode.Attributes["versionId"];

            // ThrowMissingAttributeException always throws, so only the first missing attribute in
            // this order is reported, prefixed with the namespace once that is known.
            if (attrNamespace == null)
                ThrowMissingAttributeException("namespace");
            else if (attrTitle == null)
                ThrowMissingAttributeException("title", attrNamespace.Value);
            else if (attrVendorUrl == null)
                ThrowMissingAttributeException("title_url", attrNamespace.Value);
            else if (attrDescription == null)
                ThrowMissingAttributeException("description", attrNamespace.Value);
            else if (attrVersion == null)
                ThrowMissingAttributeException("version", attrNamespace.Value);
            else if (attrVelvetoId == null)
                ThrowMissingAttributeException("id", attrNamespace.Value);
            else if (attrVersionId == null)
                ThrowMissingAttributeException("versionId", attrNamespace.Value);

            app.appNamespace = attrNamespace.Value;
            app.title = attrTitle.Value;
            app.vendorUrl = attrVendorUrl.Value;
            app.description = attrDescription.Value;
            app.version = attrVersion.Value;
            // int.Parse throws FormatException for non-numeric id or versionId text.
            app.id = int.Parse(attrVelvetoId.Value);
            app.versionId = int.Parse(attrVersionId.Value);
            app.moduleFile = xmlFile;
            
            #endregion
            
            #region Link elements

            XmlNodeList nodesLink = xmlDocument.GetElementsByTagName("Link");
            List<string> scriptFiles = new List<string>();
            
            // A Link lacking rel or href throws. Unknown rel values are ignored, and a repeated
            // logo or notification-logo keeps the last href.
            foreach (XmlNode node in nodesLink)
            {
                XmlAttribute attrRel = node.Attributes["rel"];
                XmlAttribute attrHref = node.Attributes["href"];

                if (attrRel == null)
                    ThrowMissingAttributeException("rel", app.appNamespace);
                else if (attrHref == null)
                    ThrowMissingAttributeException("href", app.appNamespace);

                switch (attrRel.Value)
                {
                    case "logo":
                        app.iconFile = attrHref.Value;
                        break;

                    case "notification-logo":
                        app.notificationIconFile = attrHref.Value;
                        break;

                    case "script":
                        scriptFiles.Add(attrHref.Value);
                        break;

                    default:
                        break;
                }
            }

            // An app without script Links gets an empty array, not null.
            app.scriptFiles = scriptFiles.ToArray();
            
            #endregion

            #region Require elements

            XmlNodeList requireNodes = xmlDocument.GetElementsByTagName("Require");
            foreach (XmlNode node in requireNodes)
            {
                XmlAttribute feature = node.Attributes["feature"];

                if (feature == null)
                    ThrowMissingAttributeException("feature", app.appNamespace);

                // Only the security-policy feature is read. With several such Require elements,
                // the last one's authorizations win.
                switch (feature.Value)
                {   
                    case "security-policy":
                        app.authorizations = AppAuthorization.LoadFromXml(app.appNamespace, node);
                        break;
                }
            }

            // Ensures authorizations is never null after loading, even without a security policy.
            if (app.authorizations == null)
                app.authorizations = new List<AppAuthorization>();

            #endregion

            #region oAuth

            XmlNodeList oauthNodes = xmlDocument.GetElementsByTagName("OAuth");
            if (oauthNodes.Count > 0)
            {
                if (oauthNodes.Count > 1)
                {
                    // Extra OAuth elements are logged for the end user and skipped; only the first
                    // is parsed.
                    Logger.Log("[" + app.appNamespace + "] - Only one OAuth node allowed in xml.. Skipping other nodes..",
                        LogLevel.enduser, false, Severity.error, "velveto");
                }
                var oAuthNode = oauthNodes[0];

                app.oauthServices = AppOauthService.LoadFromXml(app.appNamespace, oAuthNode);
            }

            #endregion

            return app;
        }

        private static void ThrowMissingAttributeException(String attrName, String ns = null)
        {
            // Example: attribute "title" with namespace "ns" gives "ns: Required attribute title
            // was not specified in xml file"; without a namespace the prefix is dropped.
            throw new XmlException((ns != null ? ns + ": " : "") + "Required attribute " + attrName + " was not specified in xml file");
        }

    }
}
