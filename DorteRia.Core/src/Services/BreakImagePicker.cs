namespace DorteRia.Core.Services;

using System.Security;

/// <summary>Lists and picks the images the break overlay can render.</summary>
public static class BreakImagePicker
{
    /// <summary>
    /// Path.GetExtension returns the dot, so entries carry it; matching ignores case.
    /// </summary>
    public static readonly IReadOnlySet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".gif"
    };

    public static bool IsAnimated(string path) => string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sorted so the same folder always lists in the same order.
    /// </summary>
    public static IReadOnlyList<string> Filter(IEnumerable<string> paths) => paths.Where(p => Extensions.Contains(Path.GetExtension(p))).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Top-level images in a folder. A missing or unreadable folder returns nothing rather than failing the break.
    /// </summary>
    public static IReadOnlyList<string> List(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return [];

        try
        {
            // The folder can vanish between the check and the enumeration; the catch below covers
            // that.
            return !Directory.Exists(folder)
                ? []
                : Filter(Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return [];
        }
    }

    /// <summary>Shuffle-cycle sample: replenished as a whole pool, so every image shows once before any repeats.</summary>
    public static IReadOnlyList<string> Pick(IReadOnlyList<string> files, int count, Random random)
    {
        // Empty input or a non-positive count returns an empty list, never loops.
        if (files.Count == 0 || count <= 0)
            return [];

        List<string> picked = new(count);
        // A pool with fewer files than `count` is shuffled again and appended until enough are picked.
        while (picked.Count < count)
        {
            // Shuffles a copy, so the caller's list keeps its order.
            string[] shuffled = files.ToArray();
            random.Shuffle(shuffled);
            // Example: 3 files, count 5 gives one full pass of 3, then 2 from a fresh shuffle; a
            // repeat can sit next to its own earlier pick across passes.
            picked.AddRange(shuffled.Take(count - picked.Count));
        }
        return picked;
    }
}
