/*
 * Inverse of XmlName: a case-insensitive Enum.Parse turns a lower-case XML name back into its enum
 * value, and an unknown name throws ArgumentException.
 */
using System;

namespace miriDor.Controller.API.Authorizations
{
    class XmlAuthorization
    {
        public static Authorization AuthFromXmlName(string xmlName)
        {
            return (Authorization)Enum.Parse(typeof(Authorization), xmlName, true);
        }

        public static AuthorizationMode AuthModeFromXmlName(string xmlName)
        {
            return (AuthorizationMode)Enum.Parse(typeof(AuthorizationMode), xmlName, true);
        }
    }
}
