/*
 * Opens an image file on a thread-pool thread and returns a frozen bitmap with its pixel size and
 * file length. LoadAsync resolves the full path and hands off to Load, which wraps expected I/O
 * and decode failures in ImageLoadException but lets cancellation through. LoadCore accepts only
 * extensions the catalogue marks as importable and checks the file size. It then sends .webp files
 * to SkiaSharp and all others to a WPF BitmapDecoder, which also applies EXIF orientation. Both
 * paths apply the same pixel limits before any bitmap is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using SnatchIt.Core;

namespace SnatchIt.Imaging;

/// <summary>
/// Loads supported raster media by path on a background thread. The extension must be offered for import
/// by the format catalogue, BitmapDecoder selection is format-agnostic, and WebP is decoded with SkiaSharp.
/// The 2-gigabyte limit, pixel dimension checks, EXIF orientation handling, and frozen render surface keep
/// the UI clear of unsafe or mutable bitmaps.
/// </summary>
public sealed class WpfImageLoader
{
    private const long MaximumSourceLength = 2_147_483_648;
    /// <summary>
    /// No side may exceed this. The total pixel count is capped separately by MaximumPixelCount.
    /// </summary>
    private const int MaximumPixelDimension = 250_000;
    private const long MaximumPixelCount = 250_000_000;

    public Task<ImageLoadResult> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path is resolved on the caller's thread, so path-format errors are thrown directly
        // to the caller and do not appear in the returned task.
        var fullPath = Path.GetFullPath(path);
        // If the token is already cancelled, the task ends as cancelled without running Load.
        return Task.Run(() => Load(fullPath, cancellationToken), cancellationToken);
    }

    private static ImageLoadResult Load(string path, CancellationToken cancellationToken)
    {
        // Cancellation is rethrown as it is. Only the listed exception types are wrapped, so
        // FileNotFoundException is wrapped as an IOException, and any other exception type
        // propagates unchanged.
        try { return LoadCore(path, cancellationToken); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or FormatException or InvalidDataException or COMException or OutOfMemoryException)
        {
            throw new ImageLoadException($"Snatch It could not open '{Path.GetFileName(path)}'. The file may be damaged, unsupported, or too large.", path, exception);
        }
    }

    private static ImageLoadResult LoadCore(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var extension = Path.GetExtension(path);
        // Matching ignores case, so "photo.JPG" matches ".jpg". A ".pdf" file is rejected because
        // PDF is not marked as importable, and a name with no extension yields "", which matches
        // nothing.
        if (ImageFormatCatalog.Formats.FirstOrDefault(candidate =>
                candidate.SupportsImport && candidate.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) is null)
            throw new NotSupportedException($"The file type '{extension}' is not supported for opening.");
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The image file could not be found.", path);
        // A zero-byte file is rejected. A file of exactly 2,147,483,648 bytes passes, and one more
        // byte is rejected.
        if (info.Length <= 0 || info.Length > MaximumSourceLength)
            throw new InvalidDataException("The image file is empty or exceeds the 2 GB safety limit.");

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
        cancellationToken.ThrowIfCancellationRequested();
        // The .webp path reopens the file by itself and does not use the stream opened above.
        if (string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase))
            return LoadWithSkiaSharp(path, info.Length, cancellationToken);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count == 0) throw new InvalidDataException("The image contains no displayable frame.");
        var frame = decoder.Frames[0];
        // The product is computed as a long because 250,000 × 250,000 would overflow an int. For
        // example, a 20,000 × 20,000 image has each side within the limit, but its 400,000,000
        // pixels exceed the count cap.
        if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || frame.PixelWidth > MaximumPixelDimension
            || frame.PixelHeight > MaximumPixelDimension || (long)frame.PixelWidth * frame.PixelHeight > MaximumPixelCount)
            throw new InvalidDataException("The image reports invalid or unsafe pixel dimensions.");
        // The WriteableBitmap copies the oriented pixels into its own buffer before the stream is
        // disposed. Freezing the bitmap lets the UI thread use it even though it was made on a
        // background thread.
        var rendered = new WriteableBitmap(ApplyExifOrientation(frame));
        rendered.Freeze();
        cancellationToken.ThrowIfCancellationRequested();
        // The size is read from the oriented bitmap, so a 90° rotation reports the width and
        // height swapped.
        return new ImageLoadResult(path, Path.GetFileName(path), rendered,
            new PixelSize(rendered.PixelWidth, rendered.PixelHeight), info.Length);
    }

    private static ImageLoadResult LoadWithSkiaSharp(string path, long sourceLength, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        using var codec = SKCodec.Create(stream) ?? throw new InvalidDataException("The image contains no displayable frame.");
        ValidateDimensions(codec.Info.Width, codec.Info.Height);
        cancellationToken.ThrowIfCancellationRequested();
        // The color type is non-premultiplied BGRA, which matches WPF's Bgra32 layout, so the
        // bytes can be copied across without conversion.
        var imageInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(imageInfo);
        var result = codec.GetPixels(imageInfo, bitmap.GetPixels());
        // IncompleteInput is accepted, so a truncated file still shows whatever rows were decoded.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            throw new InvalidDataException($"The image decoder returned {result}.");

        // Validation caps the pixels at 250,000,000, so the buffer is at most 1,000,000,000 bytes,
        // which fits in an int.
        var pixels = new byte[checked(imageInfo.Width * imageInfo.Height * 4)];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        // The bitmap is fixed at 96 DPI, and its stride is four bytes per pixel.
        var rendered = BitmapSource.Create(imageInfo.Width, imageInfo.Height, 96, 96,
            PixelFormats.Bgra32, null, pixels, imageInfo.Width * 4);
        rendered.Freeze();
        return new ImageLoadResult(path, Path.GetFileName(path), rendered,
            new PixelSize(rendered.PixelWidth, rendered.PixelHeight), sourceLength);
    }

    private static void ValidateDimensions(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumPixelDimension || height > MaximumPixelDimension
            || (long)width * height > MaximumPixelCount)
            throw new InvalidDataException("The image reports invalid or unsafe pixel dimensions.");
    }

    private static BitmapSource ApplyExifOrientation(BitmapFrame frame)
    {
        var orientation = ReadExifOrientation(frame.Metadata as BitmapMetadata);
        // These are standard EXIF orientation values. Value 1, or any value not listed, needs no
        // transform.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => CreateTransform(new ScaleTransform(-1, 1), new RotateTransform(270)),
            6 => new RotateTransform(90),
            7 => CreateTransform(new ScaleTransform(-1, 1), new RotateTransform(90)),
            8 => new RotateTransform(270),
            _ => null
        };
        // When no transform applies, the original frame is returned unchanged.
        return transform is null ? frame : new TransformedBitmap(frame, transform);
    }

    private static ushort ReadExifOrientation(BitmapMetadata? metadata)
    {
        if (metadata is null) return 1;
        // Only EXIF's TIFF IFD is the orientation metadata block:
        // https://exiv2.org/tags.html. Querying MakerNote offset 274 is wrong.
        foreach (var query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
            if (TryReadOrientation(metadata, query, out var orientation))
                return orientation;
        // Orientation 1, meaning upright, is the default when no orientation tag is found.
        return 1;
    }

    private static bool TryReadOrientation(BitmapMetadata metadata, string query, out ushort orientation)
    {
        try
        {
            // A missing tag, or one stored as a type other than ushort, does not match, and the
            // method reports false.
            if (metadata.GetQuery(query) is ushort value) { orientation = value; return true; }
        }
        catch (Exception exception) when (exception is NotSupportedException or ArgumentException)
        {
            orientation = 1;
            return false;
        }
        orientation = 1;
        return false;
    }

    private static Transform CreateTransform(params Transform[] transforms)
    {
        // Children are applied in order, so for orientation 5 the image is mirrored first and then
        // rotated 270°.
        var group = new TransformGroup();
        foreach (var transform in transforms) group.Children.Add(transform);
        return group;
    }
}
