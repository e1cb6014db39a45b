/*
 * Stored record of one authorization an app requests, keyed by app namespace plus authorization,
 * with a mode and an optional filter. LoadFromXml builds these records from the require node of an
 * app manifest. GetAuthorizationDescription turns one record into display text using resource
 * strings.
 */
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Exceptions;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using System.Xml;

namespace miriDor.Model.Entities
{
    [ExplicitColumns, PrimaryKey("appNamespace,authorization", AutoIncrement = false), TableName("appAuthorization")]
    class AppAuthorization : Entity
    {
        [Column, NotNull]
        public string appNamespace { get; set; }
        
        [Column,NotNull]
	    public Authorization authorization { get; set; }
        
        [Column]
        public AuthorizationMode authorizationMode { get; set; }

        [Column]
        public string filter { get; set; }

        /// <summary>
        /// Gets the requested authorization description.
        /// </summary>
        public string AuthorizationDescription 
        {
            get
            {
                return GetAuthorizationDescription(this.authorization, this.authorizationMode, this.filter);
            }
        }

        public override bool Equals(object obj)
        {
            AppAuthorization otherAppAuth = obj as AppAuthorization;

            if (otherAppAuth == null)
            {
                return false;
            }

            // Equality compares authorization, mode and filter but not appNamespace. filter.Equals
            // is called on this instance, so this.filter must be non-null; records from
            // LoadFromXml always have one.
            if (this.authorization == otherAppAuth.authorization &&
                this.authorizationMode == otherAppAuth.authorizationMode &&
                this.filter.Equals(otherAppAuth.filter))
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The hash concatenates the namespace with the enum name, so "velveto" plus CoreApi
            // hashes the string "velvetoCoreApi".
            return (this.appNamespace + this.authorization).GetHashCode();
        }

        /// <summary>
        /// Create Authorization entities from the require node of an app manifest.
        /// </summary>
        /// <param name="ns">The app namespace.</param>
        /// <param name="requireNode">The node holding the requested authorizations.</param>
        /// <returns></returns>
        public static List<AppAuthorization> LoadFromXml(string ns, XmlNode requireNode)
        {
            // A null or childless node yields an empty list, never null.
            if (requireNode == null || requireNode.ChildNodes.Count == 0)
            {                
                return new List<AppAuthorization>();
            }
            
            List<AppAuthorization> returnAuthorizations = new List<AppAuthorization>();

            foreach (XmlNode node in requireNode.ChildNodes)
            {
                // Non-element children such as comments and whitespace are skipped, so they need
                // no name attribute.
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                AppAuthorization auth = new AppAuthorization();

                XmlAttribute attr = node.Attributes["name"];
                XmlAttribute authMode = node.Attributes["mode"];

                if (attr == null)
                {
                    // Any element lacking a name attribute aborts the whole load.
                    throw new XmlException(ns + ": Expected element 'name' of authorization parameter was not found");
                }

                string val = attr.Value;
                
                string valMode = null;

                if (authMode != null)
                {
                    valMode = authMode.Value;
                }


                auth.authorization = XmlAuthorization.AuthFromXmlName(val);
                auth.appNamespace = ns;

                // A missing or blank mode attribute defaults to AuthorizationMode.Full.
                if (!string.IsNullOrWhiteSpace(valMode))
                {
                    auth.authorizationMode = XmlAuthorization.AuthModeFromXmlName(valMode);
                }
                else
                {
                    auth.authorizationMode = AuthorizationMode.Full;
                }

                // The filter is the element's inner text, an empty string when the element has no
                // content, so loaded entries never have a null filter.
                auth.filter = node.InnerText;

                // CoreApi is reserved for the velveto namespace; any other app requesting it is
                // rejected.
                if (auth.authorization == Authorization.CoreApi && !ns.Equals("velveto"))
                {
                    // Like the name check, this throw discards every authorization collected so
                    // far; no partial list is returned.
                    throw new APIException("Authorization CoreApi cannot be used in custom Apps");
                }
                
                returnAuthorizations.Add(auth);
            }

            return returnAuthorizations;
        }

        /// <summary>
        /// Gets the authorization description.
        /// </summary>
        public static string GetAuthorizationDescription(Authorization auth, AuthorizationMode authMode, string filter)
        {
            // Both texts are resource strings keyed by the enum's Name(). The permission text's
            // "{mode}" and "{filter}" placeholders are replaced. For example, "Read {mode} mails
            // in {filter}" with mode "all" and filter "Inbox" becomes "Read all mails in Inbox".
            string modeText = AuthModeTexts.ResourceManager.GetString(authMode.Name());
            string permissionText = AuthTexts.ResourceManager.GetString(auth.Name());

            // A missing permission resource makes GetString return null, and this Replace call
            // then throws.
            permissionText = permissionText.Replace("{mode}", modeText);

            permissionText = permissionText.Replace("{filter}", filter);

            return permissionText;
        }
    }
}
