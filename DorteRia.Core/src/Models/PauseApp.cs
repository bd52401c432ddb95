/*
 * Describes a program by exe name, with optional display name and path; Label uses DisplayName
 * unless it is blank, else ExeName, and Clone is memberwise.
 */
namespace DorteRia.Core.Models;

public sealed class PauseApp
{
    public string? DisplayName { get; set; }
    public string ExeName { get; set; } = string.Empty;
    public string? Path { get; set; }
    public bool Enabled { get; set; } = true;

    public string Label => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : ExeName;

    public PauseApp Clone() => (PauseApp)MemberwiseClone();
}
