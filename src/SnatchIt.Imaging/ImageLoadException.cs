/*
 * Exception for a failed image load; it keeps the path of the file that could not be opened.
 */
using System;

namespace SnatchIt.Imaging;

public sealed class ImageLoadException : Exception
{
    public ImageLoadException(string message, string sourcePath, Exception innerException)
        : base(message, innerException) => SourcePath = sourcePath;

    public string SourcePath { get; }
}
