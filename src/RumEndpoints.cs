/*
 * Builds every platform URL from the resolved base URL. Each property is computed on read, so base
 * URL resolution runs again on every access, and a changed config file is picked up by the next
 * URL built.
 */
using System;

namespace BeldeVel
{
    public static class RumEndpoints
    {
        public static string BaseUrl => RumApiConfig.ResolveBaseUrl();
        public static string LoginUrl => $"{BaseUrl}/login.php";
        public static string PasswordRecoveryUrl => $"{BaseUrl}/password_recovery.php";
        /// <summary>
        /// Several admin actions share one script and differ only in the mode query value.
        /// </summary>
        public static string MeUrl => $"{BaseUrl}/api/rum_admin_api.php?mode=me";
        public static string ProjectsUrl => $"{BaseUrl}/api/rum_admin_api.php?mode=list_projects";
        public static string ProjectDisciplinesUrl => $"{BaseUrl}/api/rum_admin_api.php?mode=list_project_disciplines";
        public static string PluginPasswordLoginUrl => $"{BaseUrl}/api/rum_plugin_auth_api.php?mode=password_login";
        public static string ParamsCatalogUrl => $"{BaseUrl}/api/rum_parameters_api.php?mode=all";
        public static string CoreValuesUrl => $"{BaseUrl}/api/rum_parameters_api.php?mode=core_values";
        public static string TimeEntryCreateUrl => $"{BaseUrl}/RUM_Tools/Productivity/time-tracker/time_entry_create.php";
        public static string TodosApiUrl => $"{BaseUrl}/api/rum_todos_api.php";
        public static string BimOfficeUrl => $"{BaseUrl}/RUM_Tools/BIM_Office.php";

        /// <summary>URL al escritorio del proyecto en el panel web (mismo patr&oacute;n ?project_id= que Time Logs).</summary>
        public static string BimOfficeUrlForProject(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return BimOfficeUrl;
            }

            if (int.TryParse(projectId.Trim(), out var id) && id > 0)
            {
                return BimOfficeUrl + "?project_id=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return BimOfficeUrl;
        }

        /// <summary>
        /// The same page as BimOfficeUrl, with mode=upload_document already in the query string.
        /// </summary>
        public static string DocumentUploadUrl => $"{BaseUrl}/RUM_Tools/BIM_Office.php?mode=upload_document";
        public static string BimIssuesApiUrl => $"{BaseUrl}/api/rum_bim_issues_api.php";
        public static string BimIssuesManagementUrl => $"{BaseUrl}/RUM_Tools/3D_Model_Coordination/issues_management.php";

        /// <summary>
        /// Same rules as BimOfficeUrlForProject: a trimmed positive integer is appended as
        /// project_id, and any other input returns the bare issues page.
        /// </summary>
        public static string BimIssuesManagementUrlForProject(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return BimIssuesManagementUrl;
            }

            if (int.TryParse(projectId.Trim(), out var id) && id > 0)
            {
                return BimIssuesManagementUrl + "?project_id=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            return BimIssuesManagementUrl;
        }
        public static string DropboxStatusUrl => $"{BaseUrl}/api/dropbox_status.php";
        public static string PluginDropboxUploadUrl => $"{BaseUrl}/api/rum_plugin_dropbox_upload.php";
        public static string FileDownloadUrl => $"{BaseUrl}/api/rum_files_download.php";
    }
}
