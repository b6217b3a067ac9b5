/*
 * Reads and saves the project's clash coordination issues on the portal's BIM issues API
 * (RumEndpoints.BimIssuesApiUrl): mode=meta gives the status, priority and validation lists,
 * mode=list the issues of a project, and mode=save posts one edited issue as JSON. The session goes
 * as a bearer token and/or cookie, as in RumDropboxStatusClient. Problems come back as short codes
 * or the server's message in Message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Each public call makes one request through SendAsync. Ok is true only when SendAsync
    /// returned a JSON root, and Message is filled whether or not the call succeeded.
    /// </summary>
    public sealed class RumBimIssuesClient
    {
        /// <summary>
        /// One HttpClient is shared by every instance and call. Requests carry their own headers,
        /// so nothing is set on the client itself.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly RumAuthStore _authStore;

        public RumBimIssuesClient(RumAuthStore authStore)
        {
            // A missing auth store fails at construction, before any request could run without
            // session headers.
            _authStore = authStore ?? throw new ArgumentNullException(nameof(authStore));
        }

        public async Task<RumBimIssuesMetaResult> FetchMetaAsync(int projectId)
        {
            var result = new RumBimIssuesMetaResult();
            var (root, message) = await SendAsync(HttpMethod.Get, "meta", "&project_id=" + projectId.ToString(CultureInfo.InvariantCulture), null).ConfigureAwait(false);
            result.Message = message;
            if (root == null)
                return result;
            result.Ok = true;
            // Keys that are missing, or not arrays, give empty lists rather than null.
            result.Statuses = ReadStrings(root["statuses"]);
            result.Priorities = ReadStrings(root["priorities"]);
            result.ValidationStatuses = ReadStrings(root["validation_statuses"]);
            return result;
        }

        public async Task<RumBimIssuesListResult> FetchListAsync(int projectId, bool mineOnly, string q, int limit)
        {
            var result = new RumBimIssuesListResult();
            // Each part starts with '&' because SendAsync appends it after "mode=". For example,
            // project 7 with mineOnly, q "muro A" and limit 50 gives
            // "&project_id=7&mine=1&q=muro%20A&limit=50". A whitespace-only q is omitted.
            var query = "&project_id=" + projectId.ToString(CultureInfo.InvariantCulture)
                + (mineOnly ? "&mine=1" : string.Empty)
                + (string.IsNullOrWhiteSpace(q) ? string.Empty : "&q=" + Uri.EscapeDataString(q))
                + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
            var (root, message) = await SendAsync(HttpMethod.Get, "list", query, null).ConfigureAwait(false);
            result.Message = message;
            if (root == null)
                return result;
            result.Ok = true;
            if (root["items"] is JArray items)
            {
                foreach (var item in items)
                {
                    // Array entries that are not JSON objects are skipped.
                    if (item is JObject obj)
                        result.Items.Add(obj);
                }
            }
            // When the server sends no count, the count falls back to the number of items kept.
            result.Count = root.Value<int?>("count") ?? result.Items.Count;
            return result;
        }

        public async Task<RumBimIssuesSaveResult> SaveAsync(JObject payload)
        {
            var result = new RumBimIssuesSaveResult();
            var (root, message) = await SendAsync(HttpMethod.Post, "save", string.Empty, payload).ConfigureAwait(false);
            result.Message = message;
            if (root == null)
                return result;
            result.Ok = true;
            // An answer without an id still counts as ok, with Id = 0.
            result.Id = root.Value<int?>("id") ?? 0;
            return result;
        }

        /// <summary>
        /// Grid row from the issue's snake_case keys; numbers are kept as their text.
        /// </summary>
        public static BimCoordinationIssueRow MapToGridRow(JObject item)
        {
            // Value<string> yields a number's text, so an id of 42 becomes "42". Missing keys
            // become null.
            return new BimCoordinationIssueRow
            {
                Id = item.Value<string>("id"),
                Status = item.Value<string>("status"),
                Priority = item.Value<string>("priority"),
                Title = item.Value<string>("title"),
                ClashKey = item.Value<string>("clash_key"),
                ElementA = item.Value<string>("elem_a"),
                ElementB = item.Value<string>("elem_b"),
                Assignee = item.Value<string>("assignee"),
                Consultant = item.Value<string>("consultant"),
                ValidationStatus = item.Value<string>("validation_status")
            };
        }

        /// <summary>
        /// A copy of the issue's original JSON with the project and the edited fields set over it.
        /// </summary>
        public static JObject BuildSavePayload(JObject source, int projectId, string status, string priority,
            string validationStatus, string notes, string description, string correctiveAction)
        {
            // DeepClone leaves the caller's issue untouched. Every key not overwritten below is
            // sent back as it came.
            var payload = source != null ? (JObject)source.DeepClone() : new JObject();
            payload["project_id"] = projectId;
            // Nulls are sent as empty strings, so a cleared field reaches the server as "" rather
            // than as a missing key.
            payload["status"] = status ?? string.Empty;
            payload["priority"] = priority ?? string.Empty;
            payload["validation_status"] = validationStatus ?? string.Empty;
            payload["notes"] = notes ?? string.Empty;
            payload["description"] = description ?? string.Empty;
            payload["corrective_action"] = correctiveAction ?? string.Empty;
            return payload;
        }

        /// <summary>
        /// Returns the JSON root when the server answered ok, else null with a code or the
        /// server's message.
        /// </summary>
        private async Task<(JObject root, string message)> SendAsync(HttpMethod method, string mode, string query, JObject body)
        {
            var url = RumEndpoints.BimIssuesApiUrl;
            // Without a configured URL, no request is made.
            if (string.IsNullOrWhiteSpace(url))
                return (null, "SERVER");

            // The joiner depends on the base URL. A base that already has a query string gets
            // "&mode=…", and one without gets "?mode=…".
            using (var request = new HttpRequestMessage(method, url + (url.Contains("?") ? "&" : "?") + "mode=" + mode + query))
            {
                // With no session to attach, the call stops here and nothing is sent.
                if (!RumSessionHeaders.TryAdd(request, _authStore))
                    return (null, "AUTH_REQUIRED");
                if (body != null)
                    request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject root;
                    try
                    {
                        root = JObject.Parse(text);
                    }
                    catch
                    {
                        // A body that is not JSON maps to AUTH_REQUIRED on a 401 and to
                        // INVALID_JSON on any other status.
                        return (null, response.StatusCode == HttpStatusCode.Unauthorized ? "AUTH_REQUIRED" : "INVALID_JSON");
                    }

                    // The server's "message" is preferred, then its "error". Either can stand in
                    // for the generic codes below.
                    var message = root.Value<string>("message") ?? root.Value<string>("error");
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        return (null, string.IsNullOrWhiteSpace(message) ? "AUTH_REQUIRED" : message);
                    // Success needs both "ok": true and a 2xx status. A missing "ok" counts as
                    // failure.
                    if (root.Value<bool?>("ok") != true || !response.IsSuccessStatusCode)
                        return (null, string.IsNullOrWhiteSpace(message) ? "SERVER" : message);
                    return (root, message);
                }
            }
        }

        /// <summary>
        /// Entries are trimmed and blank ones dropped. A token that is not an array gives an empty
        /// list.
        /// </summary>
        private static List<string> ReadStrings(JToken token)
        {
            var list = new List<string>();
            if (token is JArray arr)
            {
                foreach (var item in arr)
                {
                    var s = item.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
                }
            }
            return list;
        }
    }
}
