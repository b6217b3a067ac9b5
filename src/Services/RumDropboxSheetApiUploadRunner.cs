/*
 * Uploads exported sheet files to the linked cloud folder through the portal's plugin upload
 * endpoint, with one multipart POST per file. Run checks the options, project id, target folder
 * and stored session cookie. It then uploads the PDFs, then the SVG ZIP, then the manifest, and
 * stops at the first error. It returns null when upload is off or nothing failed, and otherwise a
 * message for the user. UploadOneAsync sends the session cookie and counts an HTTP failure, a
 * non-JSON body or an "ok" other than true as an error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Subida opcional a Dropbox vía API tras exportar planos (carpeta ya enlazada en RÜM).
    /// </summary>
    public static class RumDropboxSheetApiUploadRunner
    {
        /// <summary>
        /// Created once and shared by every upload.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// PDF, paquete SVG (ZIP) y manifiesto de planos.
        /// </summary>
        public static string Run(
            RumExportOptions options,
            int rumProjectId,
            string sheetsPdfPath,
            string sheetsSvgZipPath,
            string sheetsManifestPath,
            Action<string> onStatus)
        {
            // Upload turned off returns null, which callers cannot tell apart from success.
            if (options == null || !options.UploadSheetsToDropboxViaApi)
                return null;
            if (rumProjectId <= 0)
                return "Subida Dropbox: project_id no válido.";

            var cloudFolder = (options.DropboxApiFolderPath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cloudFolder))
                return "Subida Dropbox: falta la ruta de carpeta enlazada (Dropbox API).";

            var store = new RumAuthStore();
            var cookie = store.GetSessionCookieHeader();
            if (string.IsNullOrWhiteSpace(cookie))
                return "Subida Dropbox: no hay sesión (inicia sesión en RÜM).";

            // Only "overwrite" is kept, with case and surrounding spaces ignored. Anything else,
            // including blank, becomes "add".
            var mode = string.IsNullOrWhiteSpace(options.DropboxApiWriteMode)
                ? "add"
                : options.DropboxApiWriteMode.Trim().ToLowerInvariant();
            if (mode != "overwrite") mode = "add";

            // Trailing slashes are trimmed so each target is folder + "/" + name. For example,
            // "/Clients/A/" and "Sheets.pdf" give "/Clients/A/Sheets.pdf", and "/" gives
            // "/Sheets.pdf".
            var folderTrim = cloudFolder.TrimEnd('/');

            try
            {
                if (!string.IsNullOrWhiteSpace(sheetsPdfPath))
                {
                    // A folder path uploads only its top-level PDFs. An empty folder uploads
                    // nothing, and the ZIP and manifest still follow.
                    if (Directory.Exists(sheetsPdfPath))
                    {
                        var pdfs = Directory.GetFiles(sheetsPdfPath, "*.pdf", SearchOption.TopDirectoryOnly);
                        if (pdfs.Length > 0)
                        {
                            for (var i = 0; i < pdfs.Length; i++)
                            {
                                onStatus?.Invoke($"Subiendo PDF de planos a Dropbox ({i + 1}/{pdfs.Length})…");
                                // Blocks until the upload finishes. The awaits inside use
                                // ConfigureAwait(false), so completion does not need this thread.
                                var err = UploadOneAsync(rumProjectId, folderTrim, pdfs[i], mode, cookie).GetAwaiter().GetResult();
                                // The first failure ends the run, so later files are not attempted
                                // and files already sent stay uploaded.
                                if (err != null)
                                    return err;
                            }
                        }
                    }
                    else if (File.Exists(sheetsPdfPath))
                    {
                        onStatus?.Invoke("Subiendo PDF de planos a Dropbox…");
                        var err = UploadOneAsync(rumProjectId, folderTrim, sheetsPdfPath, mode, cookie).GetAwaiter().GetResult();
                        if (err != null)
                            return err;
                    }
                }

                // A missing ZIP or manifest is skipped without any message.
                if (!string.IsNullOrWhiteSpace(sheetsSvgZipPath) && File.Exists(sheetsSvgZipPath))
                {
                    onStatus?.Invoke("Subiendo paquete SVG (ZIP) a Dropbox…");
                    var err = UploadOneAsync(rumProjectId, folderTrim, sheetsSvgZipPath, mode, cookie).GetAwaiter().GetResult();
                    if (err != null)
                        return err;
                }

                if (!string.IsNullOrWhiteSpace(sheetsManifestPath) && File.Exists(sheetsManifestPath))
                {
                    onStatus?.Invoke("Subiendo manifiesto de planos a Dropbox…");
                    var err = UploadOneAsync(rumProjectId, folderTrim, sheetsManifestPath, mode, cookie).GetAwaiter().GetResult();
                    if (err != null)
                        return err;
                }

                return null;
            }
            catch (Exception ex)
            {
                // File read or network exceptions become a single message.
                return "Subida Dropbox: " + ex.Message;
            }
        }

        private static async Task<string> UploadOneAsync(
            int projectId,
            string dropboxFolder,
            string localPath,
            string writeMode,
            string cookieHeader)
        {
            // Only the file name is kept, so two local files with the same name go to the same
            // cloud path.
            var name = Path.GetFileName(localPath);
            var dropboxPath = dropboxFolder + "/" + name;

            using (var form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(projectId.ToString(CultureInfo.InvariantCulture)), "project_id");
                form.Add(new StringContent(dropboxPath), "dropbox_path");
                form.Add(new StringContent(writeMode), "write_mode");

                // The whole file is read into memory before sending.
                var bytes = File.ReadAllBytes(localPath);
                var filePart = new ByteArrayContent(bytes);
                filePart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                form.Add(filePart, "file", name);

                using (var request = new HttpRequestMessage(HttpMethod.Post, RumEndpoints.PluginDropboxUploadUrl))
                {
                    // The stored cookie string is added as is, without header validation.
                    request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                    request.Content = form;

                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A non-success status reports the code and up to 400 characters of the
                        // body, for example "HTTP 500 al subir Sheets.pdf: …".
                        if (!response.IsSuccessStatusCode)
                        {
                            var snippet = Trim(body, 400);
                            return "HTTP " + ((int)response.StatusCode) + " al subir " + name + ": " + snippet;
                        }

                        try
                        {
                            var root = JObject.Parse(body);
                            // Success needs "ok" to be exactly true. Otherwise the server's
                            // message, or UPLOAD_FAILED, is returned with the file name.
                            var ok = root.Value<bool?>("ok") == true;
                            if (!ok)
                            {
                                var msg = root.Value<string>("message") ?? "UPLOAD_FAILED";
                                return msg + " (" + name + ")";
                            }
                        }
                        catch
                        {
                            // A success status with a body that is not a JSON object still counts
                            // as a failure.
                            return "Respuesta no JSON al subir " + name + ".";
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Cuts s to max characters and adds an ellipsis. Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string Trim(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }
    }
}
