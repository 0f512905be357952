using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace VelriNor.Console.Views.Controls;

/// <summary>
/// Provides an <see cref="AvaloniaProperty"/> named <c>Source</c> for binding JPEG
/// byte[] data to an <see cref="Image"/> control.
/// </summary>
public static class JpegImage
{
    public static readonly AttachedProperty<byte[]?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, byte[]?>(
            "Source", typeof(JpegImage));

    // Tracks the bitmap owned by each Image so we can dispose it when replaced.
    private static readonly AttachedProperty<Bitmap?> OwnedBitmapProperty =
        AvaloniaProperty.RegisterAttached<Image, Bitmap?>(
            "OwnedBitmap", typeof(JpegImage));

    static JpegImage()
    {
        // Runs for every Image whose Source attached value changes.
        SourceProperty.Changed.AddClassHandler<Image>(OnSourceChanged);
    }

    public static byte[]? GetSource(Image image) => image.GetValue(SourceProperty);
    public static void SetSource(Image image, byte[]? value) => image.SetValue(SourceProperty, value);

    private static void OnSourceChanged(Image image, AvaloniaPropertyChangedEventArgs e)
    {
        Bitmap? newBitmap = null;
        var bytes = e.NewValue as byte[];

        // Null or empty bytes fall through with a null bitmap, clearing the image and freeing the
        // previous one.
        if (bytes is { Length: > 0 })
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                newBitmap = new Bitmap(ms);
            }
            catch
            {
                // Undecodable bytes leave both Source and the owned bitmap unchanged.
                return; // invalid image data — keep the current image
            }
        }

        // Dispose the previous bitmap to release native memory.
        var previous = image.GetValue(OwnedBitmapProperty);
        image.Source = newBitmap;
        image.SetValue(OwnedBitmapProperty, newBitmap);
        // Disposed only after Source points to the replacement, so the control never holds a
        // disposed bitmap.
        previous?.Dispose();
    }
}
