/*
 * Plain result holders for issue list, metadata and save calls. Each pairs an Ok flag and a
 * message with its payload, and the list properties start empty rather than null.
 */
using Newtonsoft.Json.Linq;

namespace BeldeVel.Services;

public sealed class RumBimIssuesListResult
{
    public bool Ok { get; set; }

    public string? Message { get; set; }

    public List<JObject> Items { get; set; } = new();

    /// <summary>
    /// Set separately from Items, so nothing here ties it to Items.Count.
    /// </summary>
    public int Count { get; set; }
}

public sealed class RumBimIssuesMetaResult
{
    public bool Ok { get; set; }

    public string? Message { get; set; }

    public List<string> Statuses { get; set; } = new();

    public List<string> Priorities { get; set; } = new();

    public List<string> ValidationStatuses { get; set; } = new();
}

public sealed class RumBimIssuesSaveResult
{
    public bool Ok { get; set; }

    public string? Message { get; set; }

    public int Id { get; set; }
}
