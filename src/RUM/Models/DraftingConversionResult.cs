/*
 * Reports a drafting conversion's created-view count and a list of strings for views whose
 * elements were omitted.
 */
using System.Collections.Generic;

namespace RUM.Models
{
    public class DraftingConversionResult
    {
        public int CreatedCount { get; set; }
        public List<string> ViewsWithOmittedElements { get; } = new List<string>();
    }
}
