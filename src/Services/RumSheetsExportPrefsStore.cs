/*
 * Remembers, per project, the folder that sheet exports went to, in one indented JSON object under
 * the user's roaming application data. A save reads the whole map, sets one entry and rewrites the
 * file. A lookup reads the file again each time, because nothing is cached in memory. Projects are
 * keyed by their saved file path, or by "uid:" plus the project information unique id when no path
 * is readable. Read and write failures are swallowed, so callers see either no folder or a silent
 * no-op.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Services
{
    public sealed class RumSheetsExportPrefsStore
    {
        private readonly string _prefsPath;

        /// <summary>
        /// The directory is created here so that later writes have a place to go; if creating it
        /// throws, construction itself fails.
        /// </summary>
        public RumSheetsExportPrefsStore()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BeldeVel",
                "Export");
            Directory.CreateDirectory(folder);
            _prefsPath = Path.Combine(folder, "sheets_folders.json");
        }

        /// <summary>
        /// Returns true only when the stored value is a string naming a directory that still
        /// exists; a non-string value, blank text or a deleted folder all give false with folder
        /// left null.
        /// </summary>
        public bool TryGetProjectSheetsFolder(Document? doc, out string folder)
        {
            folder = null;
            if (doc == null) return false;

            var key = GetDocumentKey(doc);
            if (string.IsNullOrEmpty(key)) return false;

            try
            {
                var map = ReadMap();
                // Indexing a JObject with a missing key gives null instead of throwing, and the
                // null check below handles that case.
                var raw = map[key];
                var text = raw != null && raw.Type == JTokenType.String
                    ? raw.ToString()
                    : null;
                if (!string.IsNullOrWhiteSpace(text) && Directory.Exists(text))
                {
                    folder = text.Trim();
                    return true;
                }
            }
            catch
            {
                // Ignore corrupt prefs.
            }

            return false;
        }

        /// <summary>
        /// A null document or a blank path is ignored, so a missing choice never erases a stored
        /// folder; the path is not checked for existence here.
        /// </summary>
        public void SaveProjectSheetsFolder(Document? doc, string? folderPath)
        {
            if (doc == null || string.IsNullOrWhiteSpace(folderPath)) return;

            var key = GetDocumentKey(doc);
            if (string.IsNullOrEmpty(key)) return;

            try
            {
                var map = ReadMap();
                map[key] = folderPath.Trim();
                WriteMap(map);
            }
            catch
            {
                // Persisting preferred export folder is best-effort.
            }
        }

        private JObject ReadMap()
        {
            if (!File.Exists(_prefsPath))
                return new JObject();

            var json = File.ReadAllText(_prefsPath, System.Text.Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json))
                return new JObject();

            // JSON that is valid but whose top level is not an object, such as an array, is
            // treated as empty, so the next save replaces it; invalid JSON throws into the
            // caller's catch.
            if (JToken.Parse(json) is JObject parsed)
                return parsed;

            return new JObject();
        }

        private void WriteMap(JObject map)
        {
            var dir = Path.GetDirectoryName(_prefsPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_prefsPath, map.ToString(Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Paths are trimmed so that the same file always maps to the same key, and the "uid:"
        /// prefix keeps id keys apart from path keys; when neither key can be read it returns null
        /// and callers store or find nothing.
        /// </summary>
        private static string? GetDocumentKey(Document doc)
        {
            try
            {
                var path = doc.PathName;
                if (!string.IsNullOrWhiteSpace(path))
                    return path.Trim();
            }
            catch
            {
                // Unsaved model path getter can fail.
            }

            try
            {
                if (doc.ProjectInformation != null && doc.ProjectInformation.UniqueId != null)
                    return "uid:" + doc.ProjectInformation.UniqueId;
            }
            catch
            {
                // Fallback unavailable.
            }

            return null;
        }
    }
}
