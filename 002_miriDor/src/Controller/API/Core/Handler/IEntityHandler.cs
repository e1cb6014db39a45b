using miriDor.Model.EntityCore;

namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// Object handler for database entities.
    /// </summary>
    internal interface IEntityHandler
    {
        Entity CallingEntity { get; set; }
    }
}
