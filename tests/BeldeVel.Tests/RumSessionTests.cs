/*
 * Logs in with a password against the local server fixture, then uses the returned cookie header
 * to read the current user and the project list, and checks the failure paths. Each test instance
 * points RUM_API_BASE_URL at the fixture and puts the earlier value back on dispose. The shared
 * "environment" collection keeps these tests from running in parallel with others that change
 * process environment variables.
 */
using BeldeVel.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class RumSessionTests : IClassFixture<RumServerFixture>, IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before
        /// the fixture URL replaces it.
        /// </summary>
        private readonly string _previousBase = Environment.GetEnvironmentVariable("RUM_API_BASE_URL");

        public RumSessionTests(RumServerFixture server)
        {
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", server.BaseUrl);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("RUM_API_BASE_URL", _previousBase);

        [Fact]
        public async Task Login_then_me_and_projects_of_that_user()
        {
            // The address is padded with spaces and the login still succeeds, so surrounding
            // whitespace does not cause a failure.
            var login = await RumSessionHttpClient.PostPasswordLoginAsync(" ana@example.com ", "rum-demo");
            Assert.True(login.Ok, login.ErrorMessage);

            var me = JObject.Parse(await RumSessionHttpClient.GetStringAsync(RumEndpoints.MeUrl, login.CookieHeader));
            Assert.Equal("7", me.SelectToken("user.user_id")?.ToString());

            var projects = RumProjectJsonParser.ParseProjects(
                await RumSessionHttpClient.GetStringAsync(RumEndpoints.ProjectsUrl, login.CookieHeader));
            var project = Assert.Single(projects);
            Assert.Equal("P-101", project.ProjectCode);
            Assert.Equal(("Torre Norte", "editor"), (project.ProjectName, project.ProjectRole));
        }

        [Fact]
        public void A_project_list_sent_as_a_plain_array_is_read()
        {
            // A plain JSON array is accepted as the project list, and the numeric project_id comes
            // back as the string "5".
            var project = Assert.Single(RumProjectJsonParser.ParseProjects("[{\"project_id\":5,\"project_code\":\"P-5\"}]"));
            Assert.Equal(("5", "P-5"), (project.ProjectId, project.ProjectCode));
        }

        [Fact]
        public async Task Wrong_password_gives_the_server_message()
        {
            var login = await RumSessionHttpClient.PostPasswordLoginAsync("ana@example.com", "nope");
            Assert.False(login.Ok);
            Assert.Equal("Wrong email or password.", login.ErrorMessage);
            Assert.Null(login.CookieHeader);
        }

        [Fact]
        public async Task Calls_without_a_session_are_refused()
        {
            // Both a missing cookie header and an unknown session cookie end in
            // HttpRequestException rather than returning an error result.
            await Assert.ThrowsAsync<HttpRequestException>(() => RumSessionHttpClient.GetStringAsync(RumEndpoints.MeUrl, null));
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                RumSessionHttpClient.GetStringAsync(RumEndpoints.ProjectsUrl, "portal_session=forged"));
        }
    }
}
