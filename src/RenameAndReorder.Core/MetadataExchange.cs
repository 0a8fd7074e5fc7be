/*
 * Immutable records that carry a side-by-side metadata comparison, and a metadata import's edit
 * plans, per-key rows and errors.
 */
namespace RenameAndReorder.Core;

public sealed record MetadataComparisonRow(string Key, string Group, string Left, string Right, string LeftType, string RightType, bool Different);

public sealed record MetadataImportRow(string FileName, string Key, string Before, string After, string Status);

public sealed record MetadataImportReview(IReadOnlyList<FileEditPlan> Plans, IReadOnlyList<MetadataImportRow> Rows, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Preview needs zero errors and at least one plan, so three plans with one error give false.
    /// </summary>
    public bool CanPreview => Errors.Count == 0 && Plans.Count > 0;
}
