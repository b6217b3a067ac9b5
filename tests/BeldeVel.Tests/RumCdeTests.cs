/*
 * Tests two things against the test server: uploading a hybrid export (gzipped geometry and
 * metadata JSON, plus PDF plan sheets) to a project discipline, and reading a project's Dropbox
 * link status. Each test class instance writes its files into its own temporary folder. Dispose
 * deletes that folder and clears RUM_API_BASE_URL. SignIn logs in by password and keeps the
 * returned cookie in an in-memory session store for the clients.
 */
using System.IO.Compression;
using BeldeVel.Models;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class RumCdeTests : IClassFixture<RumServerFixture>, IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rum-cde-" + Guid.NewGuid().ToString("N"))).FullName;

        public RumCdeTests(RumServerFixture server) =>
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", server.BaseUrl);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", null);
            Directory.Delete(_dir, true);
        }

        private static async Task<TestSessionStore> SignIn() =>
            new TestSessionStore((await RumSessionHttpClient.PostPasswordLoginAsync("ana@example.com", "rum-demo")).CookieHeader);

        /// <summary>
        /// Writes the JSON through gzip to a file with the given name and returns its path. The
        /// writer is disposed before the gzip stream, so all compressed data is flushed to the file
        /// before it is uploaded.
        /// </summary>
        private string Gzip(string name, string json)
        {
            var path = Path.Combine(_dir, name);
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            using (var w = new StreamWriter(gz))
                w.Write(json);
            return path;
        }

        [Fact]
        public async Task Export_is_uploaded_to_a_discipline_and_a_second_upload_is_a_new_version()
        {
            var client = new RumCdeUploadClient(await SignIn());
            var disciplines = await client.FetchProjectDisciplinesAsync(101);
            Assert.Equal(new[] { "ARQ — Arquitectura", "MEP — Instalaciones" }, disciplines.Select(d => d.Display));

            var plans = Directory.CreateDirectory(Path.Combine(_dir, "plans")).FullName;
            File.WriteAllText(Path.Combine(plans, "A-101.pdf"), "%PDF");
            File.WriteAllText(Path.Combine(plans, "A-102.pdf"), "%PDF");
            var request = new RumCdeUploadRequest
            {
                ProjectId = 101, Title = "Modelo", Discipline = "ARQ", PlansPdfPath = plans, IncludePlanAttachments = true,
                GeometryPath = Gzip("m_Geometry.json.gz", "{\"schema\":\"rum_geometry_hybrid_v1\",\"elements\":[{\"id\":1},{\"id\":2}]}"),
                MetadataPath = Gzip("m_Metadata.json.gz", "{\"by_element_id\":{\"2\":{},\"3\":{}}}")
            };

            var first = await client.UploadHybridAsync(request, null);
            Assert.True(first.Success, first.ErrorMessage);
            // The counts follow from the files. Geometry has ids 1 and 2 and metadata has keys 2
            // and 3, giving two of each and one match (id 2). The two PDFs in the plans folder
            // give two sheets, and the first upload is version 1.
            Assert.Equal((1, 2, 2, 1, 2), (first.Version, first.GeometryCount, first.MetadataCount, first.MatchedCount, first.SheetsCount));
            var second = await client.UploadHybridAsync(request, null);
            // Uploading the same request again keeps the document id and raises the version to 2.
            Assert.Equal((2, first.DocumentId), (second.Version, second.DocumentId));
        }

        [Fact]
        public async Task Dropbox_status_reports_the_linked_folders_and_refuses_other_projects()
        {
            var client = new RumDropboxStatusClient(await SignIn());
            var status = await client.FetchAsync(101);
            Assert.Equal((true, true, true, "/RUM/P-101"), (status.Ok, status.Configured, status.Linked, status.RootPath));
            Assert.Contains("/RUM/P-101/Planos", status.UContextPaths);
            Assert.Equal("PROJECT_NOT_ALLOWED", (await client.FetchAsync(102)).Message);
            // A second user's session is not refused project 102 the way the first user is. It
            // gets a status saying that project is not linked.
            var other = new TestSessionStore((await RumSessionHttpClient.PostPasswordLoginAsync("luis@example.com", "rum-demo")).CookieHeader);
            Assert.False((await new RumDropboxStatusClient(other).FetchAsync(102)).Linked);
        }

        [Fact]
        public async Task Refused_uploads_and_lists_carry_the_servers_message()
        {
            var client = new RumCdeUploadClient(await SignIn());
            var request = new RumCdeUploadRequest
            {
                ProjectId = 101, Discipline = "EST",
                GeometryPath = Gzip("g.json.gz", "{\"elements\":[]}"), MetadataPath = Gzip("m.json.gz", "{}")
            };
            // EST is not one of the project's two disciplines, so the upload fails with the
            // server's message. With ARQ but project 102 the failure is PROJECT_NOT_ALLOWED, and
            // with no cookie it is AUTH_REQUIRED.
            Assert.Equal("Disciplina no válida: EST", (await client.UploadHybridAsync(request, null)).ErrorMessage);
            request.Discipline = "ARQ";
            request.ProjectId = 102;
            Assert.Equal("PROJECT_NOT_ALLOWED", (await client.UploadHybridAsync(request, null)).ErrorMessage);
            Assert.Equal("AUTH_REQUIRED", (await new RumCdeUploadClient(new TestSessionStore(null)).UploadHybridAsync(request, null)).ErrorMessage);
            // Uploads report a refusal in ErrorMessage, but fetching disciplines throws an
            // InvalidOperationException that carries the server's code.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.FetchProjectDisciplinesAsync(102));
            Assert.Equal("PROJECT_NOT_ALLOWED", ex.Message);
        }
    }
}
