using System;
using miriDor.Settings;

namespace miriDor.Controller.API.Authorizations
{
    /// Attribute zur Kennzeichnung von Autorisierungen, die das Attribut "filter" unterstützen.
    class SupportsFilterAttribute : System.Attribute
    {
        
    }
    
    /// Enthält Hilfsmethoden zur Verwendung mit Autorisierungen.
    public static class AuthorizationExtensions
    {

        /// <summary>
        /// Prüft, ob eine Autorisierung grundsätzlich den <c>filter</c> Parameter unterstützt.
        /// Dies ist unabhängig davon, ob ein konkreter Filter angegeben wurde.
        /// </summary>
        /// <param name="auth">Instanz der Autorisierung</param>
        /// <returns><c>true</c> wenn der Filter unterstützt wird, sonst <c>false</c></returns>
        public static bool SupportsFilter(this Authorization auth)
        {
            // Looks up the enum field by name and checks it for SupportsFilterAttribute. The
            // result depends only on the declared member, not on any filter value. A value with no
            // named member gives a null name, and GetMember then throws.
            Type type = typeof(Authorization);
            System.Reflection.MemberInfo[] memInfo = type.GetMember(Enum.GetName(type, auth));

            object[] customAttrs = memInfo[0].GetCustomAttributes(typeof(SupportsFilterAttribute), false);

            if (customAttrs.Length > 0)
            {
                return true;
            }

            return false;
        }
    }
}
