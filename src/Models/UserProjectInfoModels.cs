/*
 * Holds the signed-in user, the selected project and the outcome of project setup, where success
 * requires every setup step to have succeeded.
 */
namespace BeldeVel.Models
{
    public class RumUserInfo
    {
        public string UserId { get; set; }
        public string CompanyId { get; set; }
        public string Role { get; set; }
        public string DisplayName { get; set; }
        public string SessionToken { get; set; }
    }

    public class RumProjectInfo
    {
        public string ProjectId { get; set; }
        public string ProjectCode { get; set; }
        public string ProjectName { get; set; }
        public string ProjectRole { get; set; }
        /// <summary>
        /// Text form of the workspace mode, which RumProjectWorkspaceModes.IsGeneral can test.
        /// </summary>
        public string WorkspaceMode { get; set; }
    }

    public class RumSetupResult
    {
        public bool ParametersImported { get; set; }
        public bool RumLevelBindingEnsured { get; set; }
        public bool RumPublishBindingEnsured { get; set; }
        public bool RumLevelInitialized { get; set; }
        public bool OnboardingSheetEnsured { get; set; }
        public Autodesk.Revit.DB.ViewSheet OnboardingSheet { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// True only when all five step flags are set; ErrorMessage and OnboardingSheet are not
        /// checked.
        /// </summary>
        public bool IsSuccess => ParametersImported && RumLevelBindingEnsured && RumPublishBindingEnsured && RumLevelInitialized && OnboardingSheetEnsured;
    }
}
