/*
 * Carries the data for uploading exported geometry, metadata and sheet files to the document
 * platform, the result of that upload, discipline choices and cloud-folder link status. Only
 * Display computes anything.
 */
using System.Collections.Generic;

namespace BeldeVel.Models;

public sealed class RumProjectDisciplineItem
{
    public string? Code { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Both parts are trimmed. Code " A " with Name "Architecture" gives "A — Architecture", a
    /// blank Name gives just "A", and both null give an empty string.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name)
            ? (Code ?? string.Empty).Trim()
            : $"{(Code ?? string.Empty).Trim()} — {(Name ?? string.Empty).Trim()}";
}

public sealed class RumCdeUploadRequest
{
    public int ProjectId { get; set; }

    public string? GeometryPath { get; set; }
    public string? MetadataPath { get; set; }
    public string? PlansPdfPath { get; set; }
    public string? SvgZipPath { get; set; }
    public string? SheetsManifestPath { get; set; }

    public string? Title { get; set; }
    public string? Discipline { get; set; }
    public string? DocumentType { get; set; }
    public string? Status { get; set; }

    public string? GeometryExportPreset { get; set; }
    public bool IncludePlanAttachments { get; set; }
}

public sealed class RumCdeUploadResult
{
    public bool Success { get; set; }

    /// <summary>
    /// These values are nullable, so a missing value can stay distinct from zero.
    /// </summary>
    public int? Version { get; set; }
    public int? DocumentId { get; set; }

    public int? GeometryCount { get; set; }
    public int? MetadataCount { get; set; }
    public int? MatchedCount { get; set; }
    public int? SheetsCount { get; set; }

    public string? ErrorMessage { get; set; }
}

public sealed class RumDropboxStatusResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public bool Configured { get; set; }
    public bool Linked { get; set; }
    public string? RootPath { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers need no null check unless null is assigned.
    /// </summary>
    public IReadOnlyList<string> UContextPaths { get; set; } = new List<string>();
}
