/*
 * Holds one field's before and after value for a file; Label falls back to the raw Key when
 * FieldCatalog finds no entry.
 */
namespace RenameAndReorder.Core;

public sealed record MetadataChange(string Path, string Key, string Before, string After)
{
    public string FileName => System.IO.Path.GetFileName(Path);
    public string Label => FieldCatalog.Find(Key)?.Label ?? Key;
}
