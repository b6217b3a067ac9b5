/*
 * Sends an export to the project's document repository on the portal (CDE): lists the project's
 * disciplines (RumEndpoints.ProjectDisciplinesUrl) and uploads geometry, metadata and, when asked,
 * the sheet PDFs, SVG ZIP and manifest as one multipart POST (RumEndpoints.DocumentUploadUrl). The
 * session goes as the other portal clients send it. A refused upload carries the server's message.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Every request goes through SendAsync, which attaches the stored session and turns any
    /// refusal into an InvalidOperationException. FetchProjectDisciplinesAsync lets that exception
    /// reach its caller, while UploadHybridAsync turns it into an error result.
    /// </summary>
    public sealed class RumCdeUploadClient
    {
        /// <summary>
        /// One client is shared by every instance, so the 30-minute timeout applies to every call.
        /// The whole multipart upload travels as one request and must finish within it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly RumAuthStore _authStore;

        public RumCdeUploadClient(RumAuthStore authStore)
        {
            // The store is read on every request, not at construction, so a login made after this
            // client is built still applies.
            _authStore = authStore ?? throw new ArgumentNullException(nameof(authStore));
        }

        /// <summary>The PDFs of a folder (sorted by name), the file itself, or none.</summary>
        public static List<string> CollectSheetPdfPaths(string plansPdfPath)
        {
            // A null, empty or blank path gives an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(plansPdfPath))
                return new List<string>();
            // Only the folder's top level is searched. Names are ordered by ordinal comparison
            // that ignores case, so "a.pdf" comes before "B.pdf".
            if (Directory.Exists(plansPdfPath))
                return Directory.GetFiles(plansPdfPath, "*.pdf", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            // A single existing file is returned without checking its extension.
            return File.Exists(plansPdfPath) ? new List<string> { plansPdfPath } : new List<string>();
        }

        /// <summary>Throws with the server's message (or the HTTP status) when the list cannot be read.</summary>
        public async Task<List<RumProjectDisciplineItem>> FetchProjectDisciplinesAsync(int projectId)
        {
            // The id is written with the invariant culture, so it is always plain ASCII digits,
            // and it is appended after "&" to whatever ProjectDisciplinesUrl holds.
            using var request = new HttpRequestMessage(HttpMethod.Get, RumEndpoints.ProjectDisciplinesUrl + "&project_id=" + projectId.ToString(CultureInfo.InvariantCulture));
            var root = await SendAsync(request).ConfigureAwait(false);
            // A missing or non-array "disciplines" gives an empty list. Entries that are not
            // objects, and entries with a blank code, are dropped. A missing name stays null.
            return (root["disciplines"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(d => new RumProjectDisciplineItem { Code = d.Value<string>("code"), Name = d.Value<string>("name") })
                .Where(d => !string.IsNullOrWhiteSpace(d.Code))
                .ToList();
        }

        public async Task<RumCdeUploadResult> UploadHybridAsync(RumCdeUploadRequest request, IProgress<double> progress)
        {
            // A bad request is returned as an error result, not thrown. A ProjectId of 0 or below
            // counts as missing.
            if (request == null || request.ProjectId <= 0)
                return new RumCdeUploadResult { ErrorMessage = "PROJECT_REQUIRED" };
            // Both files are checked before the form is built, because FilePart reads them in
            // full.
            if (!File.Exists(request.GeometryPath) || !File.Exists(request.MetadataPath))
                return new RumCdeUploadResult { ErrorMessage = "Faltan los archivos de geometría o metadatos de la exportación." };

            progress?.Report(0);
            using var form = new MultipartFormDataContent();
            // A null value is sent as an empty field, not omitted, so the server always receives
            // all six fields.
            void Field(string name, string value) => form.Add(new StringContent(value ?? string.Empty), name);
            // Each file is read whole into memory. An I/O failure here propagates, because only
            // SendAsync's InvalidOperationException is caught below.
            void FilePart(string name, string path) => form.Add(new ByteArrayContent(File.ReadAllBytes(path)) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } }, name, Path.GetFileName(path));

            Field("project_id", request.ProjectId.ToString(CultureInfo.InvariantCulture));
            Field("title", request.Title);
            Field("discipline", request.Discipline);
            Field("document_type", request.DocumentType);
            Field("status", request.Status);
            Field("geometry_export_preset", request.GeometryExportPreset);
            FilePart("geometry", request.GeometryPath);
            FilePart("metadata", request.MetadataPath);
            // Every attachment is optional on its own. Each PDF is sent under the same "plans[]"
            // name, once per file, and a missing ZIP or manifest is simply skipped.
            if (request.IncludePlanAttachments)
            {
                foreach (var pdf in CollectSheetPdfPaths(request.PlansPdfPath))
                    FilePart("plans[]", pdf);
                if (File.Exists(request.SvgZipPath))
                    FilePart("sheets_svg_zip", request.SvgZipPath);
                if (File.Exists(request.SheetsManifestPath))
                    FilePart("sheets_manifest", request.SheetsManifestPath);
            }

            using var message = new HttpRequestMessage(HttpMethod.Post, RumEndpoints.DocumentUploadUrl) { Content = form };
            JObject root;
            // Only InvalidOperationException becomes an error result. Network failures and the
            // timeout, which HttpClient raises as TaskCanceledException, reach the caller.
            try
            {
                root = await SendAsync(message).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                return new RumCdeUploadResult { ErrorMessage = ex.Message };
            }

            // Progress jumps from 0 to 1 with no steps in between. After a refused upload it stays
            // at 0.
            progress?.Report(1);
            // Each count is nullable, so a key the server leaves out becomes null instead of
            // failing the parse.
            return new RumCdeUploadResult
            {
                Success = true,
                DocumentId = root.Value<int?>("document_id"),
                Version = root.Value<int?>("version"),
                GeometryCount = root.Value<int?>("geometry_count"),
                MetadataCount = root.Value<int?>("metadata_count"),
                MatchedCount = root.Value<int?>("matched_count"),
                SheetsCount = root.Value<int?>("sheets_count")
            };
        }

        /// <summary>The JSON root of an ok answer; otherwise InvalidOperationException with the server's message or a code.</summary>
        private async Task<JObject> SendAsync(HttpRequestMessage request)
        {
            // With no credential stored, nothing is sent over the network.
            if (!RumSessionHeaders.TryAdd(request, _authStore))
                throw new InvalidOperationException("AUTH_REQUIRED");

            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            // The body is read whatever the status, so that error responses can supply their own
            // message.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject root;
            try
            {
                // Any parse failure is caught, including a JSON array root, which JObject.Parse
                // rejects.
                root = JObject.Parse(text);
            }
            catch
            {
                throw new InvalidOperationException("HTTP " + (int)response.StatusCode + ": respuesta no JSON.");
            }

            // Both a true "ok" and a 2xx status are required. The message is taken from "message",
            // then "error", then the status: for example, a 403 with {"ok":false,"error":"x"}
            // throws "x".
            if (root.Value<bool?>("ok") != true || !response.IsSuccessStatusCode)
                throw new InvalidOperationException(root.Value<string>("message") ?? root.Value<string>("error") ?? "HTTP " + (int)response.StatusCode);
            return root;
        }
    }
}
