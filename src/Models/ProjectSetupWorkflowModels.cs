/*
 * Defines plain records for plugin descriptions, preflight issues and project setup values. It
 * also provides a factory for default setup values and a helper that tests a workspace mode
 * string.
 */
using System;

namespace BeldeVel.Models
{
    public class RumPluginInfo
    {
        public string Name { get; set; }
        public string Purpose { get; set; }
        public string WhenToUse { get; set; }
        public string Inputs { get; set; }
        public string Outputs { get; set; }
    }

    /// <summary>
    /// The three flags are independent of each other; nothing here ties IsResolved to CanAutoFix or
    /// IsCritical.
    /// </summary>
    public class RumPreflightIssue
    {
        public string Message { get; set; }
        public bool IsCritical { get; set; }
        public bool CanAutoFix { get; set; }
        public bool IsResolved { get; set; }
    }

    public class RumProjectSetupInfo
    {
        public string ProjectIssueDate { get; set; }
        public string ProjectStatus { get; set; }
        public string ClientName { get; set; }
        public string ProjectAddress { get; set; }
        public string ProjectName { get; set; }
        public string ProjectNumber { get; set; }
        public string SourceFileTag { get; set; }
        public string UserName { get; set; }
        public string DocumentTitle { get; set; }

        /// <summary>
        /// Sets the issue date to today's local date in yyyy-MM-dd form and the other project
        /// fields to empty strings; UserName and DocumentTitle stay null.
        /// </summary>
        public static RumProjectSetupInfo CreateDefault()
        {
            return new RumProjectSetupInfo
            {
                ProjectIssueDate = DateTime.Now.ToString("yyyy-MM-dd"),
                ProjectStatus = string.Empty,
                ClientName = string.Empty,
                ProjectAddress = string.Empty,
                ProjectName = string.Empty,
                ProjectNumber = string.Empty,
                SourceFileTag = string.Empty
            };
        }
    }

    public static class RumProjectWorkspaceModes
    {
        public const string BimPrimary = "bim_primary";
        public const string General = "general";

        /// <summary>
        /// Trims and ignores case, so " General " matches. Null is treated as empty and gives
        /// false, as do "bim_primary" and any other value.
        /// </summary>
        public static bool IsGeneral(string mode)
            => string.Equals((mode ?? string.Empty).Trim(), General, StringComparison.OrdinalIgnoreCase);
    }
}
