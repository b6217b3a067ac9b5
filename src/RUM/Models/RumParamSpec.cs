/*
 * Mirrors one parameter entry from the web service. The lowercase snake_case property names match
 * the JSON keys directly, so deserialisation needs no attributes, and shared_guid stays a plain
 * string.
 */
using System.Collections.Generic;

namespace RUM.Models
{
    // Contrato estable: tu API debe devolver exactamente esto.
    public class RumParamSpec
    {
        public string name { get; set; }
        public string data_type { get; set; }         // TEXT/NUMBER/URL...
        public string group { get; set; }             // PG_*
        public bool is_instance { get; set; }
        public bool is_shared { get; set; }

        public string shared_guid { get; set; }
        public List<string> categories { get; set; }
    }
}
