using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

public static class RenamePlanner
{
    public static string? ValidateName(string name)
    {
        if (name.Length > 255) return "The new filename exceeds 255 characters";
        if (name.Length == 0 || name.EndsWith(' ') || name.EndsWith('.')) return "A filename cannot end with a space or dot";
        if (name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))) return "The name contains a character Windows does not allow";
        if (Regex.IsMatch(name.Split('.')[0].TrimEnd(' ', '.'), @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase))
            return "That filename is reserved by Windows";
        return null;
    }

    private static string Sanitize(string value) => Regex.Replace(value, @"[<>:""/\\|?*\x00-\x1F]", "-").Trim().TrimEnd('.');
}
