/*
 * Turns a project-list JSON response of unknown shape into an array of project records. The text
 * is parsed once, and a body that flags itself as a failure is rejected. The project array is then
 * found by trying the root itself, then fixed property paths, then any top-level array whose
 * elements carry an id or code. Each element is mapped through GetTokenValue, which tries
 * alternative field names in order. A parse error or a missing array yields an empty result rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    public static class RumProjectJsonParser
    {
        public static RumProjectInfo[] ParseProjects(string json)
        {
            var items = ParseProjectsCore(json);
            // ParseProjectsCore returns an empty list for every failure, so callers always receive
            // an array, never null.
            return items != null ? items.ToArray() : Array.Empty<RumProjectInfo>();
        }

        private static IReadOnlyList<RumProjectInfo> ParseProjectsCore(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return Array.Empty<RumProjectInfo>();

            try
            {
                var root = JToken.Parse(json);
                if (IsExplicitError(root))
                    return Array.Empty<RumProjectInfo>();

                // The first match wins, so order matters: for {"data":{"projects":[...]}}
                // root["data"] is an object, not an array, and the chain falls through to
                // data.projects. A scalar root makes these indexers throw, and the catch below
                // turns that into an empty result.
                var arr = root as JArray
                          ?? root["projects"] as JArray
                          ?? root["items"] as JArray
                          ?? root["data"] as JArray
                          ?? root["result"] as JArray
                          ?? root.SelectToken("data.projects") as JArray
                          ?? root.SelectToken("data.items") as JArray
                          ?? root.SelectToken("result.projects") as JArray
                          ?? root.SelectToken("result.items") as JArray;

                // In the last resort, the first top-level array with at least one element carrying
                // an id or code under any of the six names is taken. For example,
                // {"list":[{"code":"P1"}]} yields that list.
                if (arr == null && root.Type == JTokenType.Object)
                {
                    arr = root.Children<JProperty>()
                        .Select(p => p.Value)
                        .OfType<JArray>()
                        .FirstOrDefault(candidate => candidate.Any(v =>
                            !string.IsNullOrWhiteSpace(GetTokenValue(v,
                                "project_id", "projectId", "id",
                                "project_code", "projectCode", "code"))));
                }

                if (arr == null)
                    return Array.Empty<RumProjectInfo>();

                // Elements with neither an id nor a code are dropped. A non-object element makes
                // the indexers throw, which empties the result for the whole response.
                return arr.Select(item => new RumProjectInfo
                    {
                        ProjectId = GetTokenValue(item, "project_id", "projectId", "id"),
                        ProjectCode = GetTokenValue(item, "project_code", "projectCode", "code", "project_number", "projectNumber"),
                        ProjectName = GetTokenValue(item, "project_name", "projectName", "name", "title"),
                        ProjectRole = GetTokenValue(item, "project_role", "projectRole", "role", "user_role", "membership_role"),
                        WorkspaceMode = NormalizeWorkspaceMode(GetTokenValue(
                            item,
                            "workspace_mode",
                            "workspaceMode"))
                    })
                    .Where(item => !string.IsNullOrWhiteSpace(item.ProjectId) || !string.IsNullOrWhiteSpace(item.ProjectCode))
                    .ToList();
            }
            catch
            {
                // Malformed JSON and unexpected token types both end here.
                return Array.Empty<RumProjectInfo>();
            }
        }

        private static string NormalizeWorkspaceMode(string raw)
        {
            // Comparison ignores case and surrounding spaces, and any other value, including a
            // missing one, maps to bim_primary. For example, " General " gives "general" and null
            // gives "bim_primary".
            var s = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return s == "general" ? "general" : "bim_primary";
        }

        private static bool IsExplicitError(JToken token)
        {
            // Only the first present key of success, ok and status is inspected.
            // {"success":true,"status":"error"} is therefore not an error, because success wins.
            // A plain array holds no such keys.
            if (token is JArray)
                return false;
            var success = token?["success"] ?? token?["ok"] ?? token?["status"];
            if (success == null)
                return false;

            // Only a boolean false or one of the listed strings counts as an error; numbers and
            // other values pass.
            if (success.Type == JTokenType.Boolean && !success.ToObject<bool>())
                return true;

            if (success.Type == JTokenType.String)
            {
                var s = success.ToString();
                if (s.Equals("error", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("fail", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("failed", StringComparison.OrdinalIgnoreCase)
                    || s.Equals("unauthorized", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }



        private static string GetTokenValue(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                // The exact-name indexer is tried first, then a case-insensitive scan. A present
                // but blank value moves on to the next alias, so {"project_id":"","id":"7"} gives
                // "7". Values come back via ToString, so a numeric 7 becomes "7".
                var value = token?[name] ?? FindPropertyValueIgnoreCase(token, name);
                if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    return value.ToString();
            }
            return null;
        }

        private static JToken FindPropertyValueIgnoreCase(JToken token, string name)
        {
            // Arrays and scalars have no named properties, so they yield null.
            if (token == null || token.Type != JTokenType.Object || string.IsNullOrWhiteSpace(name))
                return null;

            foreach (var prop in ((JObject)token).Properties())
            {
                if (prop.Name != null && prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return prop.Value;
            }

            return null;
        }
    }
}
