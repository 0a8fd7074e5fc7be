/*
 * Shows one photo upright. Setting Photo starts a load whose bitmap is kept in a static per-path
 * cache, failures included, until ClearCache is called. ReadImageAsync returns the file itself for
 * formats WPF decodes, and otherwise the first embedded JPEG that ExifTool extracts; the visual
 * indexer uses it too. The EXIF orientation is applied as a layout transform.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>Shows one photo upright: WPF decodes ordinary images, RAW files show their embedded JPEG preview.</summary>
public sealed class ImagePreview : UserControl
{
    private static readonly HashSet<string> Decodable = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff" };
    /// <summary>
    /// A null entry records a failed load, so that file is not tried again until ClearCache.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock placeholder = new()
    {
        Text = "No photo selected", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
    };
    private PhotoAsset? photo;

    public ImagePreview()
    {
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        // The image is drawn over the placeholder in the same grid cell.
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(237, 243, 239)), CornerRadius = new CornerRadius(6),
            Child = new Grid { Children = { placeholder, image } }
        };
    }

    public PhotoAsset? Photo
    {
        get => photo;
        // Not awaited; ShowAsync turns the expected load errors into a null preview.
        set { photo = value; _ = ShowAsync(value); }
    }

    /// <summary>Forgets every decoded picture, so that photos changed on disk are read again.</summary>
    public static void ClearCache() => Cache.Clear();

    private async Task ShowAsync(PhotoAsset? shown)
    {
        // Cleared at once, so the previous photo is not shown while the next one loads.
        image.Source = null;
        image.LayoutTransform = Transform.Identity;
        placeholder.Text = shown is null ? "No photo selected" : "Loading preview…";
        if (shown is null) return;
        if (!Cache.TryGetValue(shown.Path, out var source))
        {
            try { source = await LoadAsync(shown.Path); }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { source = null; }
            Cache[shown.Path] = source;
        }
        // If Photo changed during the load, a newer call owns the display; this result still stays
        // cached.
        if (!ReferenceEquals(shown, photo)) return;
        placeholder.Text = source is null ? "No preview available" : "";
        image.Source = source;
        image.LayoutTransform = Orientation(shown.Orientation);
    }

    /// <summary>The photo's own bytes where WPF decodes its format, else the first embedded JPEG among <paramref name="tags"/>.</summary>
    internal static async Task<byte[]?> ReadImageAsync(ExifToolClient tool, string path, string[] tags, CancellationToken cancellation = default)
    {
        // Matched by extension case-insensitively, so "IMG.JPG" is read whole.
        if (Decodable.Contains(Path.GetExtension(path))) return await File.ReadAllBytesAsync(path, cancellation);
        foreach (var tag in tags)
        {
            var candidate = await tool.ExtractPreviewAsync(path, tag, cancellation);
            // Tags are tried in order and the first real JPEG wins. The result is null when none
            // yields one.
            if (ExifToolClient.IsJpeg(candidate)) return candidate;
        }
        return null;
    }

    private static async Task<ImageSource?> LoadAsync(string path)
    {
        var bytes = await ReadImageAsync(((App)Application.Current).Session.Tool, path, ["PreviewImage", "JpgFromRaw", "ThumbnailImage"]);
        if (bytes is null) return null;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap shareable
        // for the cache. A width of 640 bounds memory, with the height scaled to match.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bitmap.DecodePixelWidth = 640;
        bitmap.StreamSource = new MemoryStream(bytes);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    // EXIF orientation: 2, 4, 5 and 7 are mirrored; 3, 6, 8 (and 5, 7) are turned.
    private static Transform Orientation(int orientation)
    {
        var group = new TransformGroup();
        // Mirroring is added before rotation. For example, orientation 7 flips horizontally and
        // then turns 90° clockwise, while 1 or any unknown value gives an empty, identity group.
        if (orientation is 2 or 4 or 5 or 7) group.Children.Add(new ScaleTransform(-1, 1));
        var angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0) group.Children.Add(new RotateTransform(angle));
        return group;
    }
}
