/*
 * Holds the chosen store plus the logging and subscription flags from setup.
 */
using System;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class SetupSettings : PlainObject
    {
        public String store { get; set; }
        public bool loggingEnabled { get; set; }
        public bool subscribe { get; set; }
    }
}
