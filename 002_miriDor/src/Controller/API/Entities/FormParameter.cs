/*
 * One form field for an app namespace: key, value, label and type. It also holds dropdown options
 * as a string map and nested child parameters, so fields form a tree.
 */
using System.Collections.Generic;
using miriDor.Settings;
using miriDor.Model.ApiEntities;


namespace miriDor.Controller.API.Entities
{
    class FormParameter : PlainObject
    {
        public string appNamespace { get; set; }
        public string key { get; set; }
        public string value { get; set; }
        public string label { get; set; }
        public FormParameterType type { get; set; }
        public Dictionary<string, string> dropdownValues { get; set; }
        public FormParameter[] children { get; set; }
    }
}
