/*
 * Holds the signed-in user and the chosen project in static properties shared by the whole
 * process. They are changed only through the setters and reset together by Clear.
 */
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Sesión en memoria por proceso: último usuario validado y proyecto Portal/General activo.
    /// </summary>
    public static class RumSessionContext
    {
        public static RumUserInfo CurrentUser { get; private set; }

        public static RumProjectInfo CurrentProject { get; private set; }

        public static bool HasValidatedSession => CurrentUser != null;

        /// <summary>
        /// A project counts only if it has an id or a code, the same rule the parser uses to keep
        /// list entries.
        /// </summary>
        public static bool HasProjectContext =>
            CurrentProject != null &&
            (!string.IsNullOrWhiteSpace(CurrentProject.ProjectId) || !string.IsNullOrWhiteSpace(CurrentProject.ProjectCode));

        public static void SetAuthenticatedUser(RumUserInfo user)
        {
            CurrentUser = user;
        }

        public static void SetCurrentProject(RumProjectInfo project)
        {
            CurrentProject = project;
        }

        public static void Clear()
        {
            CurrentUser = null;
            CurrentProject = null;
        }
    }
}
