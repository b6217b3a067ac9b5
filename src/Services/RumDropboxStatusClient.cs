/*
 * Asks the portal whether a cloud storage folder is linked for a project and which context paths
 * it has. The result feeds the local folder resolver. FetchAsync checks the project id, endpoint
 * and stored credentials, sends a GET with a bearer token and/or session cookie, and copies the
 * JSON fields into a RumDropboxStatusResult. Problems found before the call or in the response
 * come back as short codes in Message. Exceptions from SendAsync itself are not caught here.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Consulta estado Dropbox enlazado y rutas UContext (para resolver carpetas locales en el plugin).
    /// </summary>
    public sealed class RumDropboxStatusClient
    {
        /// <summary>
        /// Created once and shared by every instance.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly RumAuthStore _authStore;

        public RumDropboxStatusClient(RumAuthStore authStore)
        {
            // The store supplies both the bearer token and the session cookie, so it is required.
            _authStore = authStore ?? throw new ArgumentNullException(nameof(authStore));
        }

        public async Task<RumDropboxStatusResult> FetchAsync(int projectId)
        {
            var result = new RumDropboxStatusResult();
            // A non-positive id returns PROJECT_REQUIRED without any request.
            if (projectId <= 0)
            {
                result.Message = "PROJECT_REQUIRED";
                return result;
            }

            var url = RumEndpoints.DropboxStatusUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                result.Message = "SERVER";
                return result;
            }

            // Example: ".../status" becomes ".../status?project_id=42", while a URL that already
            // has a query gets "&project_id=42".
            var sep = url.Contains("?") ? "&" : "?";
            url += sep + "project_id=" + Uri.EscapeDataString(projectId.ToString());

            var bearer = _authStore.GetToken();
            var cookie = _authStore.GetSessionCookieHeader();
            var hasBearer = !string.IsNullOrWhiteSpace(bearer);
            var hasCookie = !string.IsNullOrWhiteSpace(cookie);
            // Either credential is enough. When both exist, both are sent.
            if (!hasBearer && !hasCookie)
            {
                result.Message = "AUTH_REQUIRED";
                return result;
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (hasBearer)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                if (hasCookie)
                    request.Headers.TryAddWithoutValidation("Cookie", cookie);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject root;
                    try
                    {
                        root = JObject.Parse(body);
                    }
                    catch
                    {
                        // Any body that is not a JSON object, such as an HTML error page, gives
                        // INVALID_JSON and leaves the other fields unset.
                        result.Message = "INVALID_JSON";
                        return result;
                    }

                    var okFlag = root.Value<bool?>("ok") == true;
                    // Ok needs both "ok": true and status 200, so other 2xx codes count as not ok.
                    result.Ok = okFlag && response.StatusCode == HttpStatusCode.OK;
                    result.Message = root.Value<string>("message");
                    result.Configured = root.Value<bool?>("configured") == true;
                    result.Linked = root.Value<bool?>("linked") == true;
                    // A missing root_path becomes an empty string, which the resolver treats as
                    // nothing to match.
                    result.RootPath = root.Value<string>("root_path") ?? string.Empty;

                    var paths = new List<string>();
                    // Only non-blank string entries are kept, trimmed, and other token types are
                    // ignored.
                    if (root["u_context_paths"] is JArray arr)
                    {
                        foreach (var item in arr)
                        {
                            if (item.Type == JTokenType.String)
                            {
                                var s = item.ToString();
                                if (!string.IsNullOrWhiteSpace(s))
                                    paths.Add(s.Trim());
                            }
                        }
                    }

                    result.UContextPaths = paths;

                    // A 401 forces Ok to false and sets AUTH_REQUIRED only when the server gave no
                    // message. Fields parsed above are kept.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        result.Ok = false;
                        if (string.IsNullOrWhiteSpace(result.Message))
                            result.Message = "AUTH_REQUIRED";
                    }

                    return result;
                }
            }
        }
    }
}
