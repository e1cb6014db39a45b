namespace miriDor.Model.Entities
{
    using NPoco;

    using miriDor.Controller.API;
    using miriDor.Controller.API.Exceptions;
    using miriDor.Controller.API.Transform;
    using miriDor.Model.Annotations;
    using miriDor.Model.DataProvider;
    using miriDor.Model.EntityCore;
    using miriDor.Utilities.Cryptography;

    /// <summary>
    /// Adds nothing to Command; it only forwards the app namespace to the base constructor.
    /// </summary>
    class OAuthCommand : Command
    {
        public OAuthCommand(string appNamespace)
            : base(appNamespace)
        {

        }
    }
}
