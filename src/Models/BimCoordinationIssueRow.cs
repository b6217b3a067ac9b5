/*
 * Holds one clash coordination issue as a row of nullable text fields, any of which may be absent;
 * it has no behavior of its own.
 */
namespace BeldeVel.Models;

public sealed class BimCoordinationIssueRow
{
    public string? Id { get; set; }
    public string? Status { get; set; }
    public string? Priority { get; set; }
    public string? Title { get; set; }
    public string? ClashKey { get; set; }
    public string? ElementA { get; set; }
    public string? ElementB { get; set; }
    public string? Assignee { get; set; }
    public string? Consultant { get; set; }
    public string? ValidationStatus { get; set; }
}
