namespace SnatchIt.Core;

/// <summary>
/// Request asking the editor to open a project.
/// </summary>
public sealed record EditorOpenRequest(
    int ProtocolVersion,
    Guid RequestId,
    string ProjectPath,
    bool ActivateWindow,
    bool MinimizeWindow = false)
{
    /// <summary>Protocol version currently emitted.</summary>
    public const int CurrentProtocolVersion = 2;
}
