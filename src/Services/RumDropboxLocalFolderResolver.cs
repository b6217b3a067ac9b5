/*
 * Finds local folders on this machine that mirror a linked cloud folder of the synced-storage
 * service. GetDropboxRootPaths gathers existing sync roots from the client's info.json and from
 * default folder names in the user profile. ResolveMatchesForRumDropboxConfig keeps the server's
 * context paths that lie under the linked root and rebuilds each one below every local root. It
 * keeps the pairs whose local folder exists. Paths are normalized to forward slashes with one
 * leading slash before comparison, and duplicate pairs are removed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BeldeVel.Services
{
    /// <summary>
    /// Resuelve carpetas locales tipo Dropbox desde la cuenta registrada en la PC y desde la ruta UContext.
    /// </summary>
    public static class RumDropboxLocalFolderResolver
    {
        /// <summary>Rutas raíz candidatas (Dropbox instalado en el sistema).</summary>
        public static IReadOnlyList<string> GetDropboxRootPaths()
        {
            // The set ignores case, so a folder found both through info.json and through the
            // profile is listed once.
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Adds a path only if, after trimming and making it absolute, it names an existing
            // folder. Invalid path strings are dropped silently.
            void addIfDir(string p)
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                try
                {
                    var full = Path.GetFullPath(p.Trim());
                    if (Directory.Exists(full)) roots.Add(full);
                }
                catch { /* ignore */ }
            }

            var infoJson = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dropbox",
                "info.json");
            if (File.Exists(infoJson))
            {
                try
                {
                    var j = JToken.Parse(File.ReadAllText(infoJson));
                    if (j is JObject o)
                    {
                        // Each property of info.json that is an object with a "path" is treated as
                        // one account root and tried.
                        foreach (var p in o.Properties())
                        {
                            if (p.Value is JObject inner && inner["path"] != null)
                                addIfDir(inner["path"].ToString());
                        }
                    }

                    // A top-level "path" is accepted as well.
                    if (j["path"] != null)
                        addIfDir(j["path"].ToString());
                }
                catch
                {
                    /* ignore */
                }
            }

            // The default folder names are tried even when info.json exists. The ones that do not
            // exist are ignored by addIfDir.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            addIfDir(Path.Combine(profile, "Dropbox"));
            addIfDir(Path.Combine(profile, "Dropbox (Personal)"));

            return roots.ToList();
        }

        /// <summary>
        /// Por cada ruta UContext bajo la carpeta enlazada y cada raíz Dropbox con la misma estructura, añade un par único local / API.
        /// </summary>
        public static IReadOnlyList<RumDropboxPathMatch> ResolveMatchesForRumDropboxConfig(
            bool linked,
            string rootPath,
            IReadOnlyList<string> uContextPaths)
        {
            var matches = new List<RumDropboxPathMatch>();
            // When the folder is not linked or there are no context paths, the method returns an
            // empty list without touching the disk.
            if (!linked || uContextPaths == null || uContextPaths.Count == 0)
                return matches;

            var root = NormalizeDropboxPath(rootPath);
            if (string.IsNullOrEmpty(root)) return matches;

            var dropboxRoots = GetDropboxRootPaths();
            if (dropboxRoots == null || dropboxRoots.Count == 0) return matches;

            foreach (var ctx in uContextPaths)
            {
                var full = NormalizeDropboxPath(ctx);
                if (string.IsNullOrEmpty(full)) continue;
                // Only context paths at or under the linked root, ignoring case, are used; a
                // sibling such as "/Clients/AB" is not under "/Clients/A".
                if (full.Length < root.Length) continue;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (full.Length > root.Length && root != "/" && full[root.Length] != '/') continue;

                // Example: root "/Clients/A" and context "/Clients/A/Sheets/Out" give tail
                // "Sheets/Out" and segments ["Sheets","Out"]. A context equal to the root gives no
                // tail segments.
                var tail = full.Length > root.Length ? full.Substring(root.Length).TrimStart('/') : string.Empty;
                var tailSeg = string.IsNullOrEmpty(tail)
                    ? Array.Empty<string>()
                    : tail.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var dbRoot in dropboxRoots)
                {
                    // The local folder is built from the root segments and then the tail segments
                    // under each sync root. For example, "D:\Sync" becomes
                    // "D:\Sync\Clients\A\Sheets\Out".
                    var rootSeg = root.TrimStart('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string localDir;
                    try
                    {
                        localDir = dbRoot;
                        foreach (var seg in rootSeg.Concat(tailSeg))
                            localDir = Path.Combine(localDir, seg);
                    }
                    catch
                    {
                        continue;
                    }

                    // Only folders that exist locally produce a match.
                    if (!Directory.Exists(localDir)) continue;

                    matches.Add(new RumDropboxPathMatch
                    {
                        LocalPath = localDir,
                        DropboxApiFolderPath = full.StartsWith("/", StringComparison.Ordinal) ? full : "/" + full
                    });
                }
            }

            return DeduplicateMatches(matches);
        }

        /// <summary>
        /// The key joins the local path and the API path with a NUL separator and compares without
        /// regard to case. The first occurrence is kept and entries with a blank local path are
        /// dropped.
        /// </summary>
        private static IReadOnlyList<RumDropboxPathMatch> DeduplicateMatches(List<RumDropboxPathMatch> raw)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<RumDropboxPathMatch>();
            foreach (var m in raw)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.LocalPath))
                    continue;
                var key = m.LocalPath + "\0" + (m.DropboxApiFolderPath ?? string.Empty);
                if (!seen.Add(key))
                    continue;
                result.Add(m);
            }

            return result;
        }

        /// <summary>
        /// Examples: " Clients\A\ " becomes "/Clients/A", "/" stays "/", and blank input becomes an
        /// empty string.
        /// </summary>
        private static string NormalizeDropboxPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            var p = path.Trim().Replace('\\', '/');
            while (p.Length > 1 && p.EndsWith("/", StringComparison.Ordinal))
                p = p.Substring(0, p.Length - 1);
            if (p.Length == 0) return string.Empty;
            if (!p.StartsWith("/", StringComparison.Ordinal))
                p = "/" + p.TrimStart('/');
            return p;
        }
    }

    /// <summary>
    /// An existing local folder paired with the cloud API folder path it mirrors.
    /// </summary>
    public sealed class RumDropboxPathMatch
    {
        public string LocalPath { get; set; }
        public string DropboxApiFolderPath { get; set; }
    }
}
