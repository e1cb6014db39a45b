using System;
using System.Collections.Generic;

namespace miriDor.Controller.API.Authorizations
{
    public abstract class Authorizable
    {
        /// <summary>
        /// Duplicates are not prevented, so the same grant can appear twice.
        /// </summary>
        private List<IAuthorization> grantedAuthorizations = new List<IAuthorization>();

        public void GrantAuthorization(IAuthorization auth)
        {
            this.grantedAuthorizations.Add(auth);
        }

        public abstract String GetNamespace();

        /// <summary>
        /// Gibt alle auf einem Authorizable Objekt erteilte Autorisierungen zurück.
        /// </summary>
        /// <returns>Liste mit <see cref="miriDor.Controller.API.Authorizations.IAuthorization"/> Objekten, oder leere Liste im Fehlerfall</returns>
        public List<IAuthorization> GetAuthorizations()
        {
            // Returns the live list, so changes the caller makes to it alter this object's grants.
            return this.grantedAuthorizations;
        }
    }
}
