/*
 * Turns up to two stored issue element tokens into Revit elements in the host model or a loaded
 * link, then selects them in the active document. Each token is parsed as a 64-bit integer and
 * split into an 11-bit link slot and a 53-bit native id. The slot picks the n-th loaded link
 * instance, and slot 0 means the host. When any resolved element lives in a link, selection goes
 * through geometry references turned into link references; otherwise plain element ids are
 * selected and shown. Exceptions are swallowed so that opening an issue never fails here.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Services;

/// <summary>
/// Selection + show in active view for ElementId values stored on BIM issues (federated elem_a / elem_b).
/// </summary>
public static class CoordinationIssueRevitSelection
{
    /// <summary>
    /// Pairs a found element with the link instance it came from; LinkInstance stays null for host
    /// elements.
    /// </summary>
    private sealed class ResolvedElement
    {
        public Element? Element;
        public RevitLinkInstance? LinkInstance;
    }

    /// <summary>
    /// Bits below this position hold the native element id; the bits from here up hold the link
    /// slot.
    /// </summary>
    private const int FederatedSlotShift = 53;

    /// <summary>
    /// Mask of the low 53 bits (2^53 - 1), used to strip the link slot from a stored value.
    /// </summary>
    private const ulong FederatedLowMask = 0x001FFFFFFFFFFFFFUL;

    /// <summary>Revit API: total linked documents must be 2047 or fewer.</summary>
    private const int MaxFederatedLinkSlots = 2047;

    /// <summary>
    /// Resolves elementA and then elementB, keeping only those found, so the selection holds zero,
    /// one or two elements; returns quietly when there is no active document or nothing resolves.
    /// </summary>
    public static void TrySelectIssueElements(UIApplication? uiapp, string? elementA, string? elementB)
    {
        try
        {
            var uidoc = uiapp?.ActiveUIDocument;
            if (uidoc == null)
            {
                return;
            }

            var hostDoc = uidoc.Document;
            if (hostDoc == null)
            {
                return;
            }

            var resolved = new List<ResolvedElement>(2);
            TryAppendResolved(hostDoc, elementA, resolved);
            TryAppendResolved(hostDoc, elementB, resolved);
            if (resolved.Count == 0)
            {
                return;
            }

            var view = uidoc.ActiveView;
            // One linked element is enough to switch the whole selection to references, because a
            // linked element's id on its own would be looked up in the host document.
            var anyLink = false;
            foreach (var r in resolved)
            {
                if (r.LinkInstance != null)
                {
                    anyLink = true;
                    break;
                }
            }

            try
            {
                if (anyLink)
                {
                    var refs = new List<Reference>(resolved.Count);
                    foreach (var r in resolved)
                    {
                        // Elements that yield no geometry reference are dropped here and stay
                        // unselected.
                        var reference = TryGetSelectionReference(r, view);
                        if (reference != null)
                        {
                            refs.Add(reference);
                        }
                    }

                    if (refs.Count > 0)
                    {
                        uidoc.Selection.SetReferences(refs);
                    }
                }
                else
                {
                    var ids = new List<ElementId>(resolved.Count);
                    foreach (var r in resolved)
                    {
                        // Only valid ids reach SetElementIds and ShowElements, which zooms the
                        // view to them.
                        if (r.Element?.Id != null && r.Element.Id != ElementId.InvalidElementId)
                        {
                            ids.Add(r.Element.Id);
                        }
                    }

                    if (ids.Count > 0)
                    {
                        uidoc.Selection.SetElementIds(ids);
                        uidoc.ShowElements(ids);
                    }
                }
            }
            catch
            {
                // Selection may be restricted (e.g. editing a family, or read-only workset issues).
            }
        }
        catch
        {
            // Best effort: opening an issue must not fail because selection could not be applied.
        }
    }

    /// <summary>
    /// Blank, non-numeric or unresolvable tokens are skipped silently, so a bad elementA never
    /// stops elementB from being selected.
    /// </summary>
    private static void TryAppendResolved(Document hostDoc, string? raw, List<ResolvedElement> sink)
    {
        if (sink == null || hostDoc == null)
        {
            return;
        }

        if (!TryParseCoordinationElementToken(raw, out var value))
        {
            return;
        }

        if (TryResolveFromFederatedValue(hostDoc, value, out var hit))
        {
            sink.Add(hit);
        }
    }

    /// <summary>
    /// Accepts plain integers in invariant culture after trimming: " 123 " gives 123, while "1,234"
    /// or "12.5" fail.
    /// </summary>
    private static bool TryParseCoordinationElementToken(string? raw, out long value)
    {
        value = 0L;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var t = raw.Trim();
        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            value = parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Local ids below 2^53 are native element ids in the host model.
    /// Larger values are federated ids: 53 bits element id, 11 bits link slot.
    /// </summary>
    private static bool TryResolveFromFederatedValue(Document hostDoc, long stored, out ResolvedElement? hit)
    {
        hit = null;

        if (hostDoc == null)
        {
            return false;
        }

        // For example 2^53 + 42 (9007199254741034) gives slot 1 and native id 42, while 42 alone
        // gives slot 0 and native id 42.
        DecomposeFederatedElementId(stored, out var linkSlot, out var nativeElementId);

        // A nonzero slot names one specific link; if that link or element is missing, the method
        // returns false without trying the host or other links.
        if (linkSlot > 0)
        {
            var linkInstance = TryGetLinkByFederatedSlot(hostDoc, linkSlot);
            if (linkInstance == null)
            {
                return false;
            }

            var linkDoc = linkInstance.GetLinkDocument();
            if (linkDoc == null)
            {
                return false;
            }

            var inLink = linkDoc.GetElement(NativeElementIdFromLong(nativeElementId));
            if (inLink == null)
            {
                return false;
            }

            hit = new ResolvedElement { Element = inLink, LinkInstance = linkInstance };
            return true;
        }

        // Slot 0 tries the host document first and only then scans the links below.
        var hostEl = hostDoc.GetElement(NativeElementIdFromLong(nativeElementId));
        if (hostEl != null)
        {
            hit = new ResolvedElement { Element = hostEl, LinkInstance = null };
            return true;
        }

        // Fallback for odd payloads: first document in all loaded links that
        // contains the native id lower 53 bits.
        foreach (var e in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
        {
            var li = (RevitLinkInstance)e;
            var ld = li.GetLinkDocument();
            if (ld == null)
            {
                continue;
            }

            // The first loaded link in collector order that has this id wins.
            var inLink = ld.GetElement(NativeElementIdFromLong(nativeElementId));
            if (inLink != null)
            {
                hit = new ResolvedElement { Element = inLink, LinkInstance = li };
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reinterprets the value as unsigned so a negative input keeps its bits: -1 becomes slot 2047
    /// and native id 2^53 - 1.
    /// </summary>
    private static void DecomposeFederatedElementId(long federated, out int linkSlot, out long nativeElementId)
    {
        var u = unchecked((ulong)federated);
        linkSlot = (int)(u >> FederatedSlotShift);
        if (linkSlot > MaxFederatedLinkSlots)
        {
            linkSlot = MaxFederatedLinkSlots;
        }

        nativeElementId = unchecked((long)(u & FederatedLowMask));
    }

    /// <summary>
    /// Slots count only links whose document is loaded, starting at 1 in collector order; with
    /// links A (unloaded), B and C, slot 2 is C.
    /// </summary>
    private static RevitLinkInstance? TryGetLinkByFederatedSlot(Document hostDoc, int linkSlot)
    {
        if (hostDoc == null || linkSlot <= 0)
        {
            return null;
        }

        var loadedIndex = 0;
        foreach (var e in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
        {
            var li = (RevitLinkInstance)e;
            if (li.GetLinkDocument() == null)
            {
                continue;
            }

            loadedIndex++;
            if (loadedIndex == linkSlot)
            {
                return li;
            }

            // Stops once past the highest slot a stored value can name.
            if (loadedIndex > MaxFederatedLinkSlots)
            {
                break;
            }
        }

        return null;
    }

    private static ElementId NativeElementIdFromLong(long nativeId)
    {
        return new ElementId(nativeId);
    }

    /// <summary>
    /// Takes the element's first geometry reference and, for a linked element, wraps it with
    /// CreateLinkReference so the host selection points into the link; any failure yields null.
    /// </summary>
    private static Reference? TryGetSelectionReference(ResolvedElement hit, View? activeView)
    {
        if (hit?.Element == null)
        {
            return null;
        }

        var inner = TryGetFirstGeometryReference(hit.Element, activeView);
        if (inner == null)
        {
            return null;
        }

        if (hit.LinkInstance == null)
        {
            return inner;
        }

        try
        {
            return inner.CreateLinkReference(hit.LinkInstance);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Computes geometry with references enabled and walks the top-level objects in order,
    /// returning the first usable reference.
    /// </summary>
    private static Reference? TryGetFirstGeometryReference(Element element, View? hostActiveView)
    {
        if (element == null)
        {
            return null;
        }

        var options = new Options { ComputeReferences = true };
        // The host view is applied only when the element belongs to the view's document, so linked
        // elements use geometry computed without a view.
        if (hostActiveView != null && element.Document != null && element.Document == hostActiveView.Document)
        {
            options.View = hostActiveView;
        }

        GeometryElement? geom;
        try
        {
            geom = element.get_Geometry(options);
        }
        catch
        {
            return null;
        }

        if (geom == null)
        {
            return null;
        }

        foreach (var go in geom)
        {
            var found = FindReferenceInGeometryObject(go);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first face of a solid, a face's or curve's own
    /// reference, or a match inside a GeometryInstance's geometry; other objects such as points or
    /// meshes give null.
    /// </summary>
    private static Reference? FindReferenceInGeometryObject(GeometryObject? go)
    {
        if (go == null)
        {
            return null;
        }

        if (go is Solid solid)
        {
            var faces = solid.Faces;
            if (faces != null)
            {
                foreach (Face? face in faces)
                {
                    if (face?.Reference != null)
                    {
                        return face.Reference;
                    }
                }
            }
        }
        else if (go is Face face)
        {
            if (face.Reference != null)
            {
                return face.Reference;
            }
        }
        else if (go is Curve curve)
        {
            if (curve.Reference != null)
            {
                return curve.Reference;
            }
        }
        else if (go is GeometryInstance gi)
        {
            var inner = gi.GetInstanceGeometry();
            if (inner != null)
            {
                foreach (var sub in inner)
                {
                    var hit = FindReferenceInGeometryObject(sub);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
        }

        return null;
    }
}
