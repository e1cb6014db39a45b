using miriDor.Model.Entities;

namespace miriDor.Controller.API.Commands
{
    /// <summary>
    /// An event that can be stored as a command of an app, to be delivered later.
    /// </summary>
    internal interface ICommandFactory
    {
        Command CreateCommand(string appNamespace);
    }
}
