namespace miriDor.Controller.API.Authorizations
{
    /// <summary>
    /// Implemented by events whose authorization supports filters: decides whether the event may
    /// be passed to a handler with the given filter.
    /// </summary>
    internal interface IAuthorizationFilterResolver
    {
        bool IsResponsible(Authorizable handler, string filter);
    }
}
