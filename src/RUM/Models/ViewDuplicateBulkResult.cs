/*
 * Counts views created by bulk duplication and collects text summaries of skipped ones.
 */
using System.Collections.Generic;

namespace RUM.Models
{
    public sealed class ViewDuplicateBulkResult
    {
        public int CreatedCount { get; set; }
        public List<string> SkippedSummaries { get; } = new List<string>();
    }
}
