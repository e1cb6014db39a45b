namespace miriDor.Controller.API.Authorizations
{
    /// <summary>
    /// An authorization, either required (by an API method or event) or granted to an app.
    /// </summary>
    public interface IAuthorization
    {
        Authorization Authorization { get; }

        AuthorizationMode AuthorizationMode { get; }

        /// <summary>
        /// Restriction of the authorization, e.g. "*" or a ';'-separated list.
        /// </summary>
        string Filter { get; }

        bool SupportsFilter { get; }

        /// <summary>
        /// True if the filter allows the given value.
        /// </summary>
        bool IsAuthorized(string authorization);
    }
}
