/*
 * Resolves a command description into the stored command it names. Only api-type commands are
 * looked up; any other type, or an id that matches zero or several stored rows, yields null.
 */
using System.Collections.Generic;
using System.Linq;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using DirectOutlook;
using miriDor.Model.EntityCore;
using Newtonsoft.Json;
using miriDor.Utilities;
using miriDor.Settings;

namespace miriDor.Controller.API.Commands
{
    class CommandFactory
    {
        IDataProvider dataProvider;

        public CommandFactory([miriDor.Model.DataProvider.MainProvider] IDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        public Command CreateCommand(Command cmd)
        {
            var dataContext = dataProvider.CreateDataContext(false, "velveto");
            Command returnCommand = null;
            if (cmd.type == CommandType.api)
            {
                // Queries the "velveto" data context, which is created anew on each call.
                List<OutlookAPICommand> commands = dataContext.Fetch<OutlookAPICommand>(c => c.commandId == cmd.commandId);
                // Requires exactly one match, so duplicates are treated like no match and callers
                // must handle the null.
                if (commands.Count == 1)
                {
                    returnCommand = commands.First();
                }
            }

            return returnCommand;
        }
    }
}
