/*
 * Builds a query URL from a base address, sends a blocking GET, and turns the response body into a
 * list of parameter specs. The request asks either for everything with mode=all or for one
 * discipline, with include_core sent as 1 or 0. A body starting with "[" is read directly as the
 * list. Otherwise the list comes from a top-level "data" property, and an empty list is returned
 * when that property is absent.
 */
using Newtonsoft.Json;
using RUM.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace RUM.Services
{
    public class RumParametersApiClient
    {
        // GET ?discipline_id=4&include_core=1
        public List<RumParamSpec> FetchSpecs(string apiUrl, bool importAll, int disciplineId, bool includeCore)
        {
            if (string.IsNullOrWhiteSpace(apiUrl))
                throw new ArgumentException("API URL vacío.");

            var url = apiUrl.Trim();

            if (importAll)
            {
                url = url + (url.Contains("?") ? "&" : "?") + "mode=all";
            }
            else
            {
                var sep = url.Contains("?") ? "&" : "?";
                // With disciplineId 4 and includeCore false, this appends
                // "discipline_id=4&include_core=0".
                url = url + sep + $"discipline_id={disciplineId}&include_core={(includeCore ? 1 : 0)}";
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // The timeout is in milliseconds, so 25 seconds.
            req.Timeout = 25000;

            // An HTTP error status makes GetResponse throw a WebException instead of returning.
            using var res = (HttpWebResponse)req.GetResponse();
            using var sr = new StreamReader(res.GetResponseStream());
            var json = sr.ReadToEnd();

            // Back-compat: antes devolvías un array directo. Si llega array, lo tratamos como core.
            if (json.TrimStart().StartsWith("["))
            {
                return JsonConvert.DeserializeObject<List<RumParamSpec>>(json) ?? new List<RumParamSpec>();
            }

            dynamic resp = JsonConvert.DeserializeObject<object>(json);
            if (resp == null || resp.data == null)
                return new List<RumParamSpec>();

            // Writes the data node back out as JSON text and parses that text into the list.
            return JsonConvert.DeserializeObject<List<RumParamSpec>>(resp.data.ToString()) ?? new List<RumParamSpec>();
        }
    }
}
