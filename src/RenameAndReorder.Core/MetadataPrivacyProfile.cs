/*
 * Named privacy profile record whose string form is its name.
 */
namespace RenameAndReorder.Core;

public sealed record MetadataPrivacyProfile(string Id, string Name, string Description)
{
    public override string ToString() => Name;
}
