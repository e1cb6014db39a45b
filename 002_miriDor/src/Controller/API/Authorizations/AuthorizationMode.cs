namespace miriDor.Controller.API.Authorizations
{
    /// <summary>
    /// Kind of access of an authorization. Full includes Read and Write. The values are stored in
    /// the database (appAuthorization.authorizationMode).
    /// </summary>
    public enum AuthorizationMode
    {
        Full = 0,

        Read = 1,

        Write = 2
    }
}
