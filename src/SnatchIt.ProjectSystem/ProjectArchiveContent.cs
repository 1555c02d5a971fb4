/*
 * Carries one project's editor document, title, creation time, original image and thumbnail bytes.
 */
using SnatchIt.Editor.Core;

namespace SnatchIt.ProjectSystem;

public sealed record ProjectArchiveContent(
    EditorDocument Document,
    string Title,
    DateTimeOffset CreatedAtUtc,
    byte[] OriginalImagePng,
    byte[] ThumbnailPng);
