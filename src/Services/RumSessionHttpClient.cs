/*
 * Signs in with email and password and later fetches JSON using the session cookie returned. Login
 * posts a JSON body, parses the reply as an object, and succeeds only when ok is true and
 * cookie_header is non-blank. Every login failure, network errors included, comes back as
 * ErrorMessage rather than an exception. The caller passes the cookie string to GetStringAsync,
 * which sends it as a raw Cookie header. Both methods share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Services
{
    /// <summary>Login con contraseña y solicitud GET con cookie de sesión.</summary>
    public sealed class RumPasswordLoginResult
    {
        public bool Ok { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>Valor de cabecera Cookie: "portal_session=token"</summary>
        public string CookieHeader { get; set; }
    }

    public static class RumSessionHttpClient
    {
        /// <summary>
        /// Created once and reused by every call for the life of the process.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public static async Task<RumPasswordLoginResult> PostPasswordLoginAsync(string email, string password)
        {
            var result = new RumPasswordLoginResult();
            // Only a null password is rejected, so an empty password is still sent. The email is
            // trimmed before sending.
            if (string.IsNullOrWhiteSpace(email) || password == null)
            {
                result.ErrorMessage = "Correo y contraseña requeridos.";
                return result;
            }

            try
            {
                var body = new JObject {["email"] = email.Trim(), ["password"] = password};
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(RumEndpoints.PluginPasswordLoginUrl, content).ConfigureAwait(false))
                {
                    // The body is read whatever the HTTP status, so an error status with a JSON
                    // body still surfaces the server's message.
                    var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject j;
                    try
                    {
                        j = JObject.Parse(raw);
                    }
                    catch
                    {
                        result.ErrorMessage = "Respuesta del servidor no válida.";
                        return result;
                    }

                    // A missing or null ok counts as failure.
                    if (!j.Value<bool?>("ok").GetValueOrDefault())
                    {
                        result.ErrorMessage = j.Value<string>("message") ?? "No se pudo iniciar sesión.";
                        return result;
                    }

                    // The value is used as the complete Cookie header value, not just a token.
                    var cookie = j.Value<string>("cookie_header");
                    if (string.IsNullOrWhiteSpace(cookie))
                    {
                        result.ErrorMessage = "El servidor no devolvió cookie de sesión.";
                        return result;
                    }

                    result.Ok = true;
                    result.CookieHeader = cookie.Trim();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Timeouts and connection errors end here as plain message text.
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Unlike login, failures propagate: EnsureSuccessStatusCode throws HttpRequestException on
        /// any non-2xx status. A blank cookie sends the request without a Cookie header.
        /// </summary>
        public static async Task<string> GetStringAsync(string url, string cookieHeader)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // TryAddWithoutValidation passes the header string through without parsing it.
                if (!string.IsNullOrWhiteSpace(cookieHeader))
                    request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
