/*
 * Runs the BIM issue client against the test server with a session obtained by password login. The
 * tests fetch a project's metadata, create an issue, find it by search text, edit it and list it
 * again. They also check that the server's refusals come back as messages. The constructor sets
 * RUM_API_BASE_URL before each test and Dispose clears it, so both the login and the client reach
 * the fixture's server.
 */
using BeldeVel.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class RumBimIssuesTests : IClassFixture<RumServerFixture>, IDisposable
    {
        public RumBimIssuesTests(RumServerFixture server) =>
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", server.BaseUrl);

        public void Dispose() => Environment.SetEnvironmentVariable("RUM_API_BASE_URL", null);

        private static async Task<RumBimIssuesClient> SignedInClient() =>
            new RumBimIssuesClient(new TestSessionStore(
                (await RumSessionHttpClient.PostPasswordLoginAsync("ana@example.com", "rum-demo")).CookieHeader));

        [Fact]
        public async Task Issue_is_saved_edited_and_listed_again()
        {
            var client = await SignedInClient();
            var meta = await client.FetchMetaAsync(101);
            Assert.True(meta.Ok, meta.Message);
            Assert.Contains("Alta", meta.Priorities);

            var source = new JObject { ["title"] = "Muro contra conducto", ["elem_a"] = "12", ["elem_b"] = "34", ["assignee"] = "Ana Ruiz" };
            // BuildSavePayload takes the title, elements and assignee from the source object, and
            // the project id, status, priority and other fields from its arguments. The source
            // carries no id, and the save returns a new one in created.Id.
            var created = await client.SaveAsync(RumBimIssuesClient.BuildSavePayload(source, 101, "Abierto", "Alta", "Pendiente", "", "choque", ""));
            Assert.True(created.Ok, created.Message);

            var list = await client.FetchListAsync(101, true, "conducto", 500);
            Assert.True(list.Ok, list.Message);
            var row = RumBimIssuesClient.MapToGridRow(Assert.Single(list.Items));
            Assert.Equal((created.Id.ToString(), "Alta", "12"), (row.Id, row.Priority, row.ElementA));

            // The listed item now carries the issue's id, so building the payload from it makes
            // the second save edit that same issue, and the returned id is unchanged.
            var edited = RumBimIssuesClient.BuildSavePayload(list.Items[0], 101, "Resuelto", "Alta", "Validado", "movido", "choque", "bajar conducto");
            Assert.Equal(created.Id, (await client.SaveAsync(edited)).Id);
            var after = (await client.FetchListAsync(101, false, "", 500)).Items;
            Assert.Equal(("Resuelto", "bajar conducto"), (after[0].Value<string>("status"), after[0].Value<string>("corrective_action")));
        }

        [Fact]
        public async Task Refusals_carry_the_server_message()
        {
            var client = await SignedInClient();
            // An empty source has no title, so the save comes back not ok with the server's
            // message instead of throwing. An unpermitted project and an old cookie likewise come
            // back as the server's codes in Message.
            var refused = await client.SaveAsync(RumBimIssuesClient.BuildSavePayload(new JObject(), 101, "Abierto", "", "", "", "", ""));
            Assert.Equal((false, "El issue necesita un título."), (refused.Ok, refused.Message));

            Assert.Equal("PROJECT_NOT_ALLOWED", (await client.FetchListAsync(102, false, "", 500)).Message);
            Assert.Equal("AUTH_REQUIRED", (await new RumBimIssuesClient(new TestSessionStore("portal_session=old")).FetchMetaAsync(101)).Message);
        }
    }
}
