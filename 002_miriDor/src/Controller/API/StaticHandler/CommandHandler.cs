/*
 * Publishes command access to JavaScript as 'velveto.command'. Its 'all' method returns the
 * commands stored for the current app namespace, and command create, delete and change events are
 * bound as 'new', 'delete' and 'change'. CommandStatus values are exposed as 'commandStatus'.
 */
using System.Linq;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;
using miriDor.Settings;

namespace miriDor.Controller.API.StaticHandler
{
    [EntityEventBinding("new", Event.Core.EventType.EntityCreated, typeof(Command))]
    [EntityEventBinding("delete", Event.Core.EventType.EntityDeleted, typeof(Command))]
    [EntityEventBinding("change", Event.Core.EventType.EntityChanged, typeof(Command))]
    [JavascriptBinding("velveto.command")]
    [JavascriptEnum("commandStatus", typeof(CommandStatus))]
    class CommandHandler : JavascriptHandler
    {
        [JavascriptMethod("all", MethodExecution.Synchronized)]
        public Command[] All()
        {
            return DataContext.Fetch<OutlookAPICommand>(c => c.appNamespace == Controller.CurrentAppNamespace).ToArray();
        }
    }
}
