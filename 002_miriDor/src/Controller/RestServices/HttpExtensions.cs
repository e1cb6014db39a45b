/*
 * Copies a WebHeaderCollection into a plain dictionary keyed by header name; a repeated header
 * arrives as one comma-joined value from the collection's indexer.
 */
using System.Collections.Generic;
using System.Net;

namespace miriDor.Controller.RestServices
{
    static class HttpExtensions
    {
        public static IDictionary<string, string> ToDictionary(this System.Net.WebHeaderCollection coll)
        {
            var col = new Dictionary<string, string>();
            foreach (var key in coll.Keys)
            {
                col[key.ToString()] = coll[key.ToString()];
            }

            return col;
        }
    }
}
