/*
 * An empty object type whose script methods, create and update, live in
 * RibbonFactoryContainerHandler.
 */
#region

using miriDor.Model.ApiEntities;

#endregion

namespace miriDor.Controller.API.Entities
{
    internal class RibbonFactoryContainer : PlainObject
    {
    }
}
