/*
 * Declares the export command's speed-mode flag and its fixed limits; as a partial class, every
 * other part of the command sees these members.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace BeldeVel
{
    [Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>
        /// An instance field, so it starts false on each new command object.
        /// </summary>
        private bool _exportBalancedLargeModelSpeedMode;
        private const int FloorLikeHostResolveTimeBudgetMs = 30000;
        private const int FloorLikeHostProcessGeoTimeBudgetMs = 60000;
        /// <summary>
        /// Topography gets the largest budget, 90000, against 60000 for host and site floor
        /// processing and 30000 for host resolving.
        /// </summary>
        private const int RevitTopographyProcessGeoTimeBudgetMs = 90000;

        private const int SiteLandscapeFloorProcessGeoTimeBudgetMs = 60000;

        /// <summary>
        /// Sorted by value, the topography levels run Fast 0.5, BalancedLarge 0.65, Fine 0.75,
        /// Balanced 0.85, so Balanced, not Fine, holds the highest.
        /// </summary>
        private const double TopographyFaceTriangulationLodFine = 0.75;

        private const double TopographyFaceTriangulationLodBalanced = 0.85;

        private const double TopographyFaceTriangulationLodBalancedLarge = 0.65;

        private const double TopographyFaceTriangulationLodFast = 0.5;

        private const double HostHeavyFaceTriangulationLod = 0.48;

        private const int MaxFederatedLinkSlots = 2047;
    }
}
