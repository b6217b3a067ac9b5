/*
 * Sends chat and copilot payloads as JSON POSTs to the assistant backend, using whatever
 * credentials the auth store holds. HTTP status, timeout and connection failures come back as a
 * RumAiReply error rather than an exception. Both public methods share one static HttpClient and
 * one private send loop. Each call makes at most two attempts: server errors, timeouts and
 * connection failures get a second try, while 401, 402 and other client errors return at once.
 */
using Newtonsoft.Json;
using BeldeVel.Models;

namespace BeldeVel.Services;

public class RumApiClient
{
    /// <summary>
    /// Shared by all instances; credentials and accept headers go on each request message, not on
    /// this client.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    private readonly RumApiOptions _options;
    private readonly RumAuthStore _authStore;

    public RumApiClient(RumApiOptions options, RumAuthStore authStore)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _authStore = authStore ?? throw new ArgumentNullException(nameof(authStore));
    }

    public Task<RumAiReply> PostChatAsync(RumChatRequest request, CancellationToken cancellationToken)
    {
        return PostAsync(_options.BuildChatUri(), request, cancellationToken);
    }

    public Task<RumAiReply> PostCopilotAsync(RumCopilotRequest request, CancellationToken cancellationToken)
    {
        return PostAsync(_options.BuildCopilotUri(), request, cancellationToken);
    }

    private async Task<RumAiReply> PostAsync(Uri uri, object payload, CancellationToken cancellationToken)
    {
        // Either credential is enough; when both exist, the bearer header and the cookie are both
        // sent.
        var token = _authStore.GetToken();
        var sessionCookie = _authStore.GetSessionCookieHeader();
        var hasToken = !string.IsNullOrWhiteSpace(token);
        var hasSessionCookie = !string.IsNullOrWhiteSpace(sessionCookie);
        if (!hasToken && !hasSessionCookie)
        {
            return RumAiReply.FromError("Inicia sesión en RÜM para usar Ü Assistant.", 0);
        }

        // A zero or negative configured timeout falls back to 20 seconds, and the limit applies to
        // each attempt separately.
        var timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds <= 0 ? 20 : _options.TimeoutSeconds);
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                // Linking the caller's token lets both user cancellation and the per-attempt
                // timeout cancel the send, while the catch below can still tell them apart.
                using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                    {
                        timeoutCts.CancelAfter(timeout);
                        if (hasToken)
                        {
                            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        }

                        if (hasSessionCookie)
                        {
                            request.Headers.TryAddWithoutValidation("Cookie", sessionCookie);
                        }
                        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        request.Content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");

                        using (var response = await Http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false))
                        {
                            // The body is read before the status checks, but only the success path
                            // uses it.
                            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                return RumAiReply.FromError("Sesión expirada. Vuelve a iniciar sesión en RÜM (401).", 401);
                            }

                            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
                            {
                                return RumAiReply.FromError("Tu membresía o plan no permite esta acción (402).", (int)response.StatusCode);
                            }

                            // On the first 5xx it waits 300 ms (300 * attempt) on the caller's
                            // token and retries; cancelling during that wait lands in the catch
                            // below as user cancellation, and a second 5xx returns an error.
                            if ((int)response.StatusCode >= 500)
                            {
                                if (attempt < 2)
                                {
                                    await Task.Delay(300 * attempt, cancellationToken).ConfigureAwait(false);
                                    continue;
                                }

                                return RumAiReply.FromError("El servidor RÜM tuvo un error interno (5xx).", (int)response.StatusCode);
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                return RumAiReply.FromError("No se pudo completar la solicitud a RÜM. Código " + (int)response.StatusCode + ".", (int)response.StatusCode);
                            }

                            return RumAiReply.FromResponseBody(body, (int)response.StatusCode);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only the caller's token counts as user cancellation; anything else was the
                // timeout, which is retried once and reported on the second attempt.
                if (cancellationToken.IsCancellationRequested)
                {
                    return RumAiReply.FromError("Solicitud cancelada por el usuario.", 0);
                }

                if (attempt == 2)
                {
                    return RumAiReply.FromError("La solicitud superó el tiempo de espera configurado.", 0);
                }
            }
            catch (HttpRequestException)
            {
                // A connection failure on the first attempt falls through to the second try.
                if (attempt == 2)
                {
                    return RumAiReply.FromError("No se pudo conectar con el backend de RÜM.", 0);
                }
            }
        }

        return RumAiReply.FromError("No se pudo completar la solicitud de IA.", 0);
    }
}
