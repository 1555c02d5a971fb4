/*
 * Holds the product's fixed names, branding text, file extension, executable names, pipe name,
 * website address and splash timing as shared values.
 */
using System;

namespace SnatchIt.Core;

public static class ProductIdentity
{
    public const string Name = "Snatch It";
    public const string Publisher = "Brightwater Studio";
    public const string PresentedByLine = "presented by Brightwater Studio";
    public const string BrandingSuffix = " - presented by Brightwater Studio";
    /// <summary>
    /// Joined at compile time from Name and BrandingSuffix, so a change to either also changes this
    /// line.
    /// </summary>
    public const string BrandingLine = Name + BrandingSuffix;
    public const string WebsiteDisplayName = "BrightwaterStudio.example";
    public const string WebsiteUrl = "https://BrightwaterStudio.example";
    public const string ProjectExtension = ".snatchproj";
    public const string ProjectFileTypeDescription = Name + " editable capture";
    public const string EditorExecutableName = "SnatchIt.Editor.exe";
    public const string CaptureHostExecutableName = "SnatchIt.CaptureHost.exe";
    public const string EditorPipeName = "SnatchIt.Editor.OpenProject.v1";
    /// <summary>
    /// Parsed from WebsiteUrl when the type is first initialized.
    /// </summary>
    public static readonly Uri WebsiteUri = new(WebsiteUrl);
    public static readonly TimeSpan SplashDuration = TimeSpan.FromSeconds(3);
}
