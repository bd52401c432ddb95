namespace DorteRia.Platform.Windows.Processes;

/// <summary>
/// One running program with a window. ExeName is in the form CustomizationValidator.NormalizeExeName
/// gives; Path is null when the process's image can't be read.
/// </summary>
public sealed record WindowedApp(string ExeName, string Label, string Title, string? Path);
