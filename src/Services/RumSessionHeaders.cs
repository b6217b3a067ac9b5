/*
 * Puts the stored portal session on a request, as the portal clients send it: the bearer token
 * and/or the session cookie. Either is enough; both go when both exist.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace BeldeVel.Services
{
    internal static class RumSessionHeaders
    {
        /// <summary>False (and nothing added) when the store holds neither credential.</summary>
        public static bool TryAdd(HttpRequestMessage request, RumAuthStore authStore)
        {
            var bearer = authStore.GetToken();
            var cookie = authStore.GetSessionCookieHeader();
            if (string.IsNullOrWhiteSpace(bearer) && string.IsNullOrWhiteSpace(cookie))
                return false;
            if (!string.IsNullOrWhiteSpace(bearer))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (!string.IsNullOrWhiteSpace(cookie))
                request.Headers.TryAddWithoutValidation("Cookie", cookie);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return true;
        }
    }
}
