// Stand-in for the Windows WindowedApp record on Linux/X11: the same shape, filled from X windows.
namespace DorteRia.Platform.Windows.Processes;

/// <summary>
/// One running program with a window. ExeName is in the form CustomizationValidator.NormalizeExeName
/// gives; Path is null when the process's executable can't be read.
/// </summary>
public sealed record WindowedApp(string ExeName, string Label, string Title, string? Path);
