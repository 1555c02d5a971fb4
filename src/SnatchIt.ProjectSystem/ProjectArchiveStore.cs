/*
 * Saves and loads project archives as zip files that hold JSON manifest, document and metadata
 * entries plus a PNG base image and a thumbnail. Save writes every entry to a uniquely named
 * temporary file beside the destination, reopens it through Load as a full check, and only then
 * moves it over the destination. Load and ReadSummary share one read path: OpenArchive, then
 * ValidateEntries builds a case-insensitive name lookup under count and compression-ratio limits,
 * then size-checked JSON and byte reads. ReadSummary is the lighter path, reading only the
 * manifest, metadata and thumbnail.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SnatchIt.Editor.Core;

namespace SnatchIt.ProjectSystem;

public sealed record LoadedProjectArchive(
    EditorDocument Document,
    string Title,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ModifiedAtUtc,
    byte[] OriginalImagePng,
    byte[] ThumbnailPng);

public sealed record ProjectArchiveSummary(
    string Path,
    string Title,
    DateTimeOffset ModifiedAtUtc,
    byte[] ThumbnailPng);

public static class ProjectArchiveStore
{
    /// <summary>
    /// ValidatePng compares only this prefix against each image, so the rest of the PNG structure
    /// is never checked.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Shared by every read and write, so enum values are written as their names and read back with
    /// the same converter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private const int MaximumEntries = 128;
    /// <summary>
    /// Each JSON entry may hold at most 16 MiB, as declared by its zip header.
    /// </summary>
    private const long MaximumJsonLength = 16L * 1024L * 1024L;
    /// <summary>
    /// Caps each image entry at 512 MiB; ReadBytes also caps it at int.MaxValue so it fits one byte
    /// array.
    /// </summary>
    private const long MaximumImageLength = 512L * 1024L * 1024L;
    /// <summary>
    /// For example, an entry of 1,000,000 bytes compressed to 4,000 has ratio 250 and is rejected,
    /// while 5,000 compressed bytes gives exactly 200 and passes, since only a greater ratio fails.
    /// </summary>
    private const double MaximumCompressionRatio = 200.0;

    public static void Save(string path, ProjectArchiveContent content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(content);
        if (content.OriginalImagePng.Length == 0 || content.ThumbnailPng.Length == 0)
        {
            throw new InvalidDataException("A project must contain its base image and thumbnail.");
        }
        ValidatePng(content.OriginalImagePng, "base image");
        ValidatePng(content.ThumbnailPng, "thumbnail");

        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The project destination has no parent directory.");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the destination directory, so the final File.Move is a rename
        // within one directory; the GUID keeps concurrent saves apart, and CreateNew fails rather
        // than overwrite an existing file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");

        var now = DateTimeOffset.UtcNow;
        // A default CreatedAtUtc marks a new project and takes the current time; otherwise the
        // creation time is kept, while ModifiedAtUtc is set to now on every save.
        var createdAt = content.CreatedAtUtc == default ? now : content.CreatedAtUtc;
        var manifest = new ProjectManifest
        {
            ProjectId = content.Document.ProjectId,
            CreatedAtUtc = createdAt,
            ModifiedAtUtc = now,
            OriginalImageEntry = "original/base-image.png",
            OriginalMediaType = "image/png",
            ThumbnailEntry = ProjectArchiveFormat.ThumbnailEntry
        };
        var metadata = new ProjectMetadata
        {
            ProjectId = content.Document.ProjectId,
            ProjectTitle = NormalizeTitle(content.Title),
            CreatedAtUtc = createdAt,
            ModifiedAtUtc = now
        };

        try
        {
            // Both usings must close before Load runs, because ZipArchive in Create mode writes
            // the central directory only on dispose.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: false))
            {
                WriteJson(archive, ProjectArchiveFormat.ManifestEntry, manifest);
                WriteJson(archive, ProjectArchiveFormat.DocumentEntry, content.Document);
                WriteJson(archive, ProjectArchiveFormat.MetadataEntry, metadata);
                WriteBytes(archive, "original/base-image.png", content.OriginalImagePng);
                WriteBytes(archive, ProjectArchiveFormat.ThumbnailEntry, content.ThumbnailPng);
            }

            // Validate the complete archive before atomically publishing it.
            Load(temporaryPath);
            // Load throws on any invalid content, so in that case the move never runs and the
            // existing destination is left as it was.
            File.Move(temporaryPath, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    public static LoadedProjectArchive Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var archive = OpenArchive(path);
        var entries = ValidateEntries(archive);
        var manifest = ReadJson<ProjectManifest>(GetRequiredEntry(entries, ProjectArchiveFormat.ManifestEntry));
        var document = ReadJson<EditorDocument>(GetRequiredEntry(entries, ProjectArchiveFormat.DocumentEntry));
        var metadata = ReadJson<ProjectMetadata>(GetRequiredEntry(entries, ProjectArchiveFormat.MetadataEntry));

        // The document format version is fixed at 1, independently of the manifest's version.
        if (manifest.FormatVersion != ProjectArchiveFormat.CurrentVersion || document.FormatVersion != 1)
        {
            throw new NotSupportedException("This project was created by an unsupported Snatch It version.");
        }
        // All three JSON entries must carry the same non-empty ID, so entries from different
        // projects are never combined.
        if (manifest.ProjectId == Guid.Empty || manifest.ProjectId != document.ProjectId || manifest.ProjectId != metadata.ProjectId)
        {
            throw new InvalidDataException("The project archive contains mismatched project identifiers.");
        }
        // The base-image name comes from the manifest, so it gets the same name check as archive
        // entries before it is looked up.
        if (!ProjectArchiveFormat.IsSafeEntryName(manifest.OriginalImageEntry)
            || !string.Equals(manifest.OriginalMediaType, "image/png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The project archive has an invalid base-image reference.");
        }

        var originalImage = ReadBytes(GetRequiredEntry(entries, manifest.OriginalImageEntry), MaximumImageLength);
        var thumbnail = ReadBytes(GetRequiredEntry(entries, manifest.ThumbnailEntry), MaximumImageLength);
        ValidatePng(originalImage, "base image");
        ValidatePng(thumbnail, "thumbnail");

        return new LoadedProjectArchive(
            document,
            NormalizeTitle(metadata.ProjectTitle ?? Path.GetFileNameWithoutExtension(path)),
            metadata.CreatedAtUtc,
            metadata.ModifiedAtUtc,
            originalImage,
            thumbnail);
    }

    /// <summary>
    /// Unlike Load, this reads neither the document entry nor the base image, so document version
    /// and document ID are not checked.
    /// </summary>
    public static ProjectArchiveSummary ReadSummary(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var archive = OpenArchive(path);
        var entries = ValidateEntries(archive);
        var manifest = ReadJson<ProjectManifest>(GetRequiredEntry(entries, ProjectArchiveFormat.ManifestEntry));
        var metadata = ReadJson<ProjectMetadata>(GetRequiredEntry(entries, ProjectArchiveFormat.MetadataEntry));
        if (manifest.FormatVersion != ProjectArchiveFormat.CurrentVersion
            || manifest.ProjectId == Guid.Empty
            || manifest.ProjectId != metadata.ProjectId)
        {
            throw new InvalidDataException("The project archive metadata is invalid.");
        }

        var thumbnail = ReadBytes(GetRequiredEntry(entries, manifest.ThumbnailEntry), MaximumImageLength);
        ValidatePng(thumbnail, "thumbnail");
        return new ProjectArchiveSummary(
            Path.GetFullPath(path),
            NormalizeTitle(metadata.ProjectTitle ?? Path.GetFileNameWithoutExtension(path)),
            metadata.ModifiedAtUtc,
            thumbnail);
    }

    /// <summary>
    /// If the ZipArchive constructor throws, for example on a file that is not a zip, the stream is
    /// disposed here; on success the archive owns it and closes it on dispose.
    /// </summary>
    private static ZipArchive OpenArchive(string path)
    {
        var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        try
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static Dictionary<string, ZipArchiveEntry> ValidateEntries(ZipArchive archive)
    {
        // Rejects an archive with no entries or more than 128 entries before any entry is read.
        if (archive.Entries.Count is 0 or > MaximumEntries)
        {
            throw new InvalidDataException("The project archive contains an invalid number of entries.");
        }

        // Case-insensitive keys make names such as "A/b.png" and "a/B.png" count as duplicates,
        // and make later lookups ignore case.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            if (!ProjectArchiveFormat.IsSafeEntryName(entry.FullName) || !entries.TryAdd(entry.FullName, entry))
            {
                throw new InvalidDataException("The project archive contains an unsafe or duplicate entry.");
            }
            // Lengths come from the zip headers; a nonempty entry with zero compressed length is
            // rejected outright, and empty entries skip the ratio test.
            if (entry.Length > 0 && (entry.CompressedLength == 0 || (double)entry.Length / entry.CompressedLength > MaximumCompressionRatio))
            {
                throw new InvalidDataException("The project archive exceeds the decompression safety limit.");
            }
        }
        return entries;
    }

    private static ZipArchiveEntry GetRequiredEntry(IReadOnlyDictionary<string, ZipArchiveEntry> entries, string name)
        => entries.TryGetValue(name, out var entry)
            ? entry
            : throw new InvalidDataException($"The project archive is missing '{name}'.");

    private static T ReadJson<T>(ZipArchiveEntry entry)
    {
        // A zero-length entry cannot hold a JSON value, and JSON that deserializes to null is
        // rejected too.
        if (entry.Length <= 0 || entry.Length > MaximumJsonLength)
        {
            throw new InvalidDataException($"The project entry '{entry.FullName}' has an invalid size.");
        }
        using var input = entry.Open();
        return JsonSerializer.Deserialize<T>(input, JsonOptions)
            ?? throw new InvalidDataException($"The project entry '{entry.FullName}' is invalid.");
    }

    private static byte[] ReadBytes(ZipArchiveEntry entry, long maximumLength)
    {
        // The int.MaxValue bound makes the cast to an int capacity below valid.
        if (entry.Length <= 0 || entry.Length > maximumLength || entry.Length > int.MaxValue)
        {
            throw new InvalidDataException($"The project entry '{entry.FullName}' has an invalid size.");
        }
        using var input = entry.Open();
        using var output = new MemoryStream((int)entry.Length);
        input.CopyTo(output);
        // The header length is checked against the bytes actually copied, so a stream that
        // delivers fewer or more bytes than declared is rejected.
        if (output.Length != entry.Length)
        {
            throw new InvalidDataException($"The project entry '{entry.FullName}' ended unexpectedly.");
        }
        return output.ToArray();
    }

    private static void WriteJson<T>(ZipArchive archive, string name, T value)
    {
        // Disposing the entry stream finishes the entry; in Create mode only one entry may be open
        // at a time, so each write must close before the next CreateEntry.
        using var output = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        JsonSerializer.Serialize(output, value, JsonOptions);
    }

    private static void WriteBytes(ZipArchive archive, string name, byte[] bytes)
    {
        using var output = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        output.Write(bytes);
    }

    /// <summary>
    /// For example, "  My Shot  " becomes "My Shot", and a null or whitespace-only title becomes
    /// "Untitled Project".
    /// </summary>
    private static string NormalizeTitle(string title)
        => string.IsNullOrWhiteSpace(title) ? "Untitled Project" : title.Trim();

    private static void ValidatePng(byte[] bytes, string description)
    {
        // A 5-byte array fails the length test before any bytes are compared, so the span slice
        // never runs past the end.
        if (bytes.Length < PngSignature.Length || !bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
        {
            throw new InvalidDataException($"The project {description} is not a valid PNG payload.");
        }
    }
}
