/*
 * The outcome of a successful load: path, display name, bitmap, pixel size and byte length.
 */
using System.Windows.Media.Imaging;
using SnatchIt.Core;

namespace SnatchIt.Imaging;

public sealed record ImageLoadResult(string SourcePath, string DisplayName, BitmapSource Bitmap, PixelSize PixelSize, long SourceLength);
