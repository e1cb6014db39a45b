/*
 * OAuthCommand is a Command bound to an app namespace, which it passes to the base constructor
 * unchanged without adding any behaviour.
 */
namespace miriDor.Model.Entities
{
    using NPoco;

    using miriDor.Controller.API;
    using miriDor.Controller.API.Exceptions;
    using miriDor.Model.Annotations;
    using miriDor.Model.DataProvider;
    using miriDor.Model.EntityCore;

    class OAuthCommand : Command
    {
        public OAuthCommand(string appNamespace)
            : base(appNamespace)
        {

        }
    }
}
