/*
 * A calendar entity with no members of its own; it behaves exactly as the Folder it derives from.
 */
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using DirectOutlook;
using Newtonsoft.Json;
using miriDor.Controller.API.Entities;
using miriDor.Utilities;

namespace miriDor.Controller.API.Entities
{
    class Calendar : miriDor.Model.Entities.Folder
    {
        public Calendar()
        { }
    }
}
