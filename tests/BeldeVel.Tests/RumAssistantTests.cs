/*
 * Checks the assistant service against the local test server. A signed-in session gets both chat
 * and copilot replies. An expired cookie gives a 401 with a session-expired message in Spanish,
 * and a missing cookie fails with a status code of 0. Service wraps a cookie in an in-memory
 * session store and an API client that is aimed at the fixture's base URL.
 */
using BeldeVel.Models;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class RumAssistantTests : IClassFixture<RumServerFixture>
    {
        private readonly RumServerFixture _server;

        public RumAssistantTests(RumServerFixture server) => _server = server;

        private RumAssistantService Service(string cookie) =>
            new RumAssistantService(new RumApiClient(new RumApiOptions { BaseUrl = _server.BaseUrl }, new TestSessionStore(cookie)));

        [Fact]
        public async Task Chat_and_copilot_replies_are_read()
        {
            // The login helper reads its base URL from RUM_API_BASE_URL, so the variable is set
            // only around the login and cleared again afterwards. The service itself gets the URL
            // through RumApiOptions.
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", _server.BaseUrl);
            var login = await RumSessionHttpClient.PostPasswordLoginAsync("ana@example.com", "rum-demo");
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", null);
            var service = Service(login.CookieHeader);

            // A null channel is answered as the general channel, and the reply includes the word
            // count (2) and the text that was sent.
            var chat = await service.SendChatAsync("hola muros", null, CancellationToken.None);
            Assert.True(chat.IsSuccess, chat.ErrorMessage);
            Assert.Equal("Ana Ruiz, recibido en general (2 palabras): hola muros", chat.Reply);

            var copilot = await service.SendCopilotAsync("ocultar vistas", CancellationToken.None);
            Assert.True(copilot.IsSuccess, copilot.ErrorMessage);
            Assert.Equal("revit_plugin @ /RUM_Tools/Productivity/rum_u_assistant.php [apply]: ocultar vistas", copilot.Reply);
        }

        [Fact]
        public async Task Expired_session_and_missing_session()
        {
            var expired = await Service("portal_session=expired").SendChatAsync("hola", "general", CancellationToken.None);
            Assert.Equal(401, expired.StatusCode);
            Assert.Equal("Sesión expirada. Vuelve a iniciar sesión en RÜM (401).", expired.ErrorMessage);

            var none = await Service(null).SendChatAsync("hola", "general", CancellationToken.None);
            Assert.False(none.IsSuccess);
            Assert.Equal(0, none.StatusCode);
        }
    }
}
