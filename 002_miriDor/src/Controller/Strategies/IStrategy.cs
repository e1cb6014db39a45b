using miriDor.Model.EntityCore;

namespace miriDor.Controller.Strategies
{
    /// <summary>
    /// Registers an entity with the service and transfers it to its recipients.
    /// </summary>
    interface IStrategy
    {
        bool Register(TransferableEntity poco);

        bool Transfer(TransferableEntity poco);
    }
}
