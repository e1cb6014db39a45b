using miriDor.Settings;

namespace miriDor.Controller.API.Authorizations
{
    /// <summary>
    /// Enthält Hilfsmethoden zur Verwendung der Autorisierung.
    /// </summary>
    static class AuthExtensions
    {
        /// <summary>
        /// Gibt zurück, wie die Autorisierung in der XML Datei heißt.
        /// </summary>
        /// <param name="self">Wert der Autorisierung</param>
        /// <returns>XML Datei Name</returns>
        public static string XmlName(this Authorization self)
        {
            // The lower-cased enum name, e.g. Mails gives "mails". XmlAuthorization parses
            // case-insensitively, so the name converts back to the same value.
            return self.Name().ToLower();
        }

        /// <summary>
        /// Gibt den Namen der Autorisierung zurück
        /// </summary>
        /// <param name="self"></param>
        /// <returns>Name der Autorisierung</returns>
        public static string Name(this Authorization self)
        {
            // Returns null for a numeric value that has no named member.
            return System.Enum.GetName(typeof(Authorization), self);
        }

        /// <summary>
        /// Gibt den Namen des Authorization Modes zurück.
        /// </summary>
        /// <param name="self">Wert des AuthorizationMode</param>
        /// <returns>Name des AuthorizationMode</returns>
        public static string Name(this AuthorizationMode self)
        {
            return System.Enum.GetName(typeof(AuthorizationMode), self);
        }

        /// <summary>
        /// Gibt den Wert der Autorisierung für die SQL Datenbank zurück.
        /// </summary>
        /// <param name="self">Wert der Autorisierung</param>
        /// <returns>Datenbank Wert</returns>
        public static int SqlValue(this Authorization self)
        {
            // The enum's numeric value is stored. Renumbering or reordering members changes the
            // meaning of existing database rows.
            return (int)self;
        }

        /// <summary>
        /// Gibt den Wert des AuthorizationMode für die SQL Datenbank zurück.
        /// </summary>
        /// <param name="self">Wert des AuthorizationMode</param>
        /// <returns>Datenbank Wert</returns>
        public static int SqlValue(this AuthorizationMode self)
        {
            // As with Authorization, renumbering the modes changes the meaning of stored values.
            return (int)self;
        }
    }
}
