/*
 * A one-way binding converter that turns metadata keys into readable labels.
 */
using System.Globalization;
using System.Windows.Data;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Shows an ExifTool key such as "XMP-dc:Title" by its plain-language name.</summary>
public sealed class PhotoDetailLabelConverter : IValueConverter
{
    /// <summary>
    /// Uses the catalog label if known, else the text after the first colon. An unlisted
    /// "XMP-dc:Title" shows "Title", and a key with no colon stays whole, since -1 + 1 is 0.
    /// </summary>
    public static string Name(string key) => FieldCatalog.Find(key)?.Label ?? key[(key.IndexOf(':') + 1)..];

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string key ? Name(key) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
