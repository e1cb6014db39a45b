/*
 * Routes ribbon callbacks for nodes whose handlers are script objects stored in the attribute map.
 * An action callback looks up the onAction entry and runs it with the node's Id and the context,
 * and every other callback kind is ignored.
 */
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.Entities
{
    class JavascriptRibbonNode : RibbonNode
    {
        internal override void ExecuteCallback(RibbonCallback cbk, RibbonCallbackContext ctx)
        {
            switch (cbk)
            {
                case RibbonCallback.OnAction:
                    // A node without an onAction entry only logs a warning under its unique id, so
                    // the click does nothing.
                    if(! Attributes.ContainsKey("onAction"))
                    {
                        Logger.Log("RibbonNode "+ UniqueNodeId+" does not implement onAction", LogLevel.enduser, false, Severity.warning, AppNamespace);
                        return;
                    }
                    var executable = Attributes["onAction"] as IJavascriptExecutable;
                    executable.Execute(Id, ctx);
                    break;
                case RibbonCallback.OnChange:
                    break;
                default:
                    break;
            }
        }
    }
}
