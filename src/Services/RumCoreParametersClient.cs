/*
 * Downloads the core project parameters as JSON from a configured endpoint and flattens them into
 * a name-to-value dictionary. FetchCoreValues builds the URL with optional project and company
 * query arguments, downloads the text, unwraps a known wrapper property, and then reads either an
 * array of parameter records or a plain object of properties. Download or parse failures go to the
 * optional status callback. In those cases the caller gets an empty or partly filled dictionary
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Services
{
    public class RumCoreParametersClient
    {
        public Dictionary<string, string> FetchCoreValues(string projectId, string companyId, Action<string> statusCallback = null)
        {
            // Keys compare without regard to case, so "Phase" and "phase" from the server collapse
            // into one entry and the later one wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var url = BuildCoreValuesUrl(projectId, companyId);
            // With no endpoint configured, no request is made and the empty dictionary is
            // returned.
            if (string.IsNullOrWhiteSpace(url)) return result;

            var json = DownloadJson(url, statusCallback);
            // DownloadJson returns null on failure, so a failed or empty download also yields the
            // empty dictionary.
            if (string.IsNullOrWhiteSpace(json)) return result;

            try
            {
                var root = JToken.Parse(json);
                var obj = root as JObject;
                if (obj != null)
                {
                    // The first wrapper present wins, in the order data, parameters,
                    // core_parameters, coreParameters. If none is present, the object itself is
                    // read as flat name/value properties.
                    root = obj["data"] ?? obj["parameters"] ?? obj["core_parameters"] ?? obj["coreParameters"] ?? obj;
                }

                if (root is JArray arr)
                {
                    foreach (var token in arr)
                    {
                        // The name comes from the first non-blank key of param_key, paramKey, name
                        // or key. Records with no name, or flagged inactive, are skipped.
                        var name = GetTokenValue(token, "param_key", "paramKey", "name", "key");
                        if (string.IsNullOrWhiteSpace(name) || IsInactive(token)) continue;
                        var value = GetTokenValue(token, "param_value", "paramValue", "value");
                        // Blank values are stored as null, so the key exists with a null value. A
                        // repeated name overwrites the earlier one.
                        result[name] = string.IsNullOrWhiteSpace(value) ? null : value;
                    }
                }
                else if (root is JObject props)
                {
                    foreach (var p in props.Properties())
                    {
                        if (string.IsNullOrWhiteSpace(p.Name)) continue;
                        var value = p.Value?.ToString();
                        // Nested objects or arrays are stored as their JSON text.
                        result[p.Name] = string.IsNullOrWhiteSpace(value) ? null : value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before the exception stay in the returned dictionary.
                statusCallback?.Invoke("No se pudo leer parámetros core: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Example: base "/core?v=1", projectId "12" and a blank companyId give
        /// "/core?v=1&amp;project_id=12". Without an existing "?", the result is
        /// "/core?project_id=12".
        /// </summary>
        private static string BuildCoreValuesUrl(string projectId, string companyId)
        {
            var baseUrl = RumEndpoints.CoreValuesUrl;
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            var queries = new List<string>();
            if (!string.IsNullOrWhiteSpace(projectId))
                queries.Add("project_id=" + Uri.EscapeDataString(projectId));
            if (!string.IsNullOrWhiteSpace(companyId))
                queries.Add("company_id=" + Uri.EscapeDataString(companyId));
            if (queries.Count > 0)
                baseUrl = baseUrl + (baseUrl.Contains("?") ? "&" : "?") + string.Join("&", queries);
            return baseUrl;
        }

        private static string DownloadJson(string url, Action<string> statusCallback)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // The response is decoded as UTF-8. Any exception, such as a network error or
                    // an HTTP error status, is reported and turned into null.
                    client.Encoding = System.Text.Encoding.UTF8;
                    return client.DownloadString(url);
                }
            }
            catch (Exception ex)
            {
                statusCallback?.Invoke("No se pudo consultar parámetros core: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only an explicit false, the integer 0 or the string "0" count as inactive. A missing
        /// flag, or a string such as "false", counts as active.
        /// </summary>
        private static bool IsInactive(JToken token)
        {
            var active = token?["is_active"] ?? token?["isActive"];
            if (active == null) return false;
            if (active.Type == JTokenType.Boolean) return !active.Value<bool>();
            if (active.Type == JTokenType.Integer) return active.Value<int>() == 0;
            return active.Type == JTokenType.String && int.TryParse(active.ToString(), out var i) && i == 0;
        }

        /// <summary>
        /// Returns the text of the first listed property that is present and not blank, or null if
        /// there is none.
        /// </summary>
        private static string GetTokenValue(JToken token, params string[] names)
        {
            foreach (var n in names)
            {
                var t = token?[n];
                if (t != null && !string.IsNullOrWhiteSpace(t.ToString()))
                    return t.ToString();
            }
            return null;
        }
    }
}
