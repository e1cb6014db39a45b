/*
 * Runtime form of an app's stored authorization. FromEntity copies the kind, mode and filter from
 * the entity and looks up whether that kind supports filtering; IsAuthorized then matches a
 * requested value against the filter.
 */
namespace miriDor.Controller.API.Authorizations
{
    using System;
    using System.Collections.Generic;
    using miriDor.Model.Entities;
    using miriDor.Settings;

    class JavascriptAuthorization : IAuthorization
    {

        public Authorization Authorization { get; private set; }
        public AuthorizationMode AuthorizationMode { get; private set; }
        public string Filter { get; private set; }
        public bool SupportsFilter { get; private set; }

        public static IAuthorization FromEntity(AppAuthorization auth)
        {
            var ja = new JavascriptAuthorization();
            ja.Authorization = auth.authorization;
            ja.AuthorizationMode = auth.authorizationMode;
            ja.Filter = auth.filter;
            ja.SupportsFilter = auth.authorization.SupportsFilter();

            return ja;
        }

        /// <summary>
        /// A filter of "*" allows everything; otherwise it is a semicolon-separated list matched
        /// exactly and case-sensitively. For example, "inbox;calendar" accepts "calendar" but not
        /// "Calendar" or "inbox;calendar". A null argument throws.
        /// </summary>
        public bool IsAuthorized(string authorization)
        {
            if (authorization == null)
                throw new ArgumentException("Cannot determine authorizations for null values! Auth: " + this.Authorization + " and Mode: " + this.AuthorizationMode);

            if (Filter.Equals("*"))
            {
                return true;
            }

            var list = new List<string>(Filter.Split(';'));

            foreach (var listEntry in list)
            {
                if (listEntry.Equals(authorization))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
