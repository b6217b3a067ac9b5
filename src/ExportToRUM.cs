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
        /// An instance field, so it starts false on each new command object. Read only when picking
        /// the topography face detail in CreateRumTypeGeomForElementExport.
        /// </summary>
        private bool _exportBalancedLargeModelSpeedMode;
        private const int FloorLikeHostResolveTimeBudgetMs = 30000;
        private const int FloorLikeHostProcessGeoTimeBudgetMs = 60000;
        /// <summary>
        /// Topography gets the largest budget, 90000, against 60000 for host and site floor
        /// processing and 30000 for host resolving; any other element triangulated under a
        /// deadline gets 60000 ms.
        /// </summary>
        private const int RevitTopographyProcessGeoTimeBudgetMs = 90000;

        private const int SiteLandscapeFloorProcessGeoTimeBudgetMs = 60000;

        /// <summary>
        /// Sorted by value, the topography levels run Fast 0.5, BalancedLarge 0.65, Fine 0.75,
        /// Balanced 0.85, so Balanced, not Fine, holds the highest. GetTopographyFaceTriangulationLod
        /// picks one by preset and uses a literal 0.5 for Performance. Fine also serves
        /// BuildSimplePlantingMeshes as the ratio of the footprint that the location point may sit
        /// away from the bounding-box centre before the box is ignored.
        /// </summary>
        private const double TopographyFaceTriangulationLodFine = 0.75;

        private const double TopographyFaceTriangulationLodBalanced = 0.85;

        private const double TopographyFaceTriangulationLodBalancedLarge = 0.65;

        private const double TopographyFaceTriangulationLodFast = 0.5;

        /// <summary>
        /// Hosted structural/building assemblies can contain very high-density faces (for example, post-tension anchors).
        /// Use a lighter triangulation LOD for these families to avoid export stalls at 99%.
        /// </summary>
        private const double HostHeavyFaceTriangulationLod = 0.48;

        /// <summary>
        /// Link slot, encoded into the upper bits of the element id: 11 bits for the slot index,
        /// native ids in the lower 53 bits. AppendMeshGeometry also uses it as a bit mask, so the
        /// time budget is re-checked only when the triangle index is a multiple of 2048.
        /// </summary>
        private const int MaxFederatedLinkSlots = 2047;
    }
}
