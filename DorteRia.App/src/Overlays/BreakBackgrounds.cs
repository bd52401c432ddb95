using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DorteRia.Core.Models;
using DorteRia.Core.Services;

namespace DorteRia.App.Overlays;

/// <summary>
/// One break's pictures: which file each screen shows, and decoded stills.
/// </summary>
public sealed class BreakBackgrounds : IDisposable
{
    /// <summary>Largest file worth decoding or reading.</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// _picked[i] is the file for monitor i. It only grows, so a screen keeps its picture for the
    /// whole break.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    private readonly List<string> _picked = [];
    /// <summary>
    /// Keyed case-insensitively, so the same file decodes once. Storing the task lets concurrent
    /// callers share one decode.
    /// </summary>
    private readonly Dictionary<string, Task<Bitmap?>> _decoded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Random _random = new();

    private BreakBackgrounds(IReadOnlyList<string> files) => _files = files;

    /// <summary>Null when images are disabled or the folder holds no usable picture.</summary>
    public static BreakBackgrounds? Create(BreakCustomization customization)
    {
        if (!customization.ImagesEnabled)
        {
            return null;
        }

        var files = BreakImagePicker.List(customization.ImageFolder);
        // An empty folder yields null, so an instance always has at least one file.
        return files.Count == 0 ? null : new BreakBackgrounds(files);
    }

    /// <summary>Top the per-screen picks up to <paramref name="count"/>.</summary>
    public void EnsurePicked(int count)
    {
        if (_picked.Count >= count)
        {
            return;
        }

        // For example, 3 already picked and count 5 gives 2 missing.
        var missing = count - _picked.Count;

        // Avoid pictures already on another screen while there are enough to go
        // around; with fewer images than screens, repeats are unavoidable.
        var unused = _files.Except(_picked, StringComparer.OrdinalIgnoreCase).ToList();
        // For example, with 4 files, 3 picked and 2 missing, only 1 is unused, so both picks come
        // from all 4 files.
        var pool = unused.Count >= missing ? unused : _files;
        _picked.AddRange(BreakImagePicker.Pick(pool, missing, _random));
    }

    /// <summary>The still each monitor shows.</summary>
    public string PathFor(int monitorIndex)
    {
        // A negative index throws. A larger index first fills every lower slot.
        EnsurePicked(monitorIndex + 1);
        return _picked[monitorIndex];
    }

    /// <summary>
    /// Decoded, downscaled bitmap shared by every screen showing the file.
    /// Off the UI thread; null for unreadable or oversized files.
    /// </summary>
    public Task<Bitmap?> Decode(string path, int width)
    {
        // The dictionary is not synchronized, so Decode is meant to be called from one thread.
        if (!_decoded.TryGetValue(path, out var task))
        {
            task = Task.Run(() =>
            {
                try
                {
                    if (new FileInfo(path).Length > MaxFileBytes)
                    {
                        return null;
                    }

                    using var stream = File.OpenRead(path);
                    // The width never goes below 320 px, so a request for 200 decodes at 320. The
                    // cache is keyed by path only, so the first caller's width wins.
                    return Bitmap.DecodeToWidth(stream, Math.Max(320, width), Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                }
                catch (Exception ex)
                {
                    CrashLog.Write("overlay.decode " + Path.GetFileName(path), ex);
                    return null;
                }
            });
            _decoded[path] = task;
        }

        return task;
    }

    /// <summary>Raw bytes of an animated image; null for unreadable or oversized files.</summary>
    public static Task<byte[]?> ReadAnimated(string path)
        => Task.Run(() =>
        {
            try
            {
                return new FileInfo(path).Length > MaxFileBytes ? null : File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                CrashLog.Write("overlay.read " + Path.GetFileName(path), ex);
                return null;
            }
        });

    /// <summary>
    /// Decodes already finished are disposed immediately. Pending ones are disposed when they
    /// complete, so Dispose never blocks.
    /// </summary>
    public void Dispose()
    {
        foreach (var task in _decoded.Values)
        {
            if (task.IsCompletedSuccessfully)
            {
                task.Result?.Dispose();
            }
            else
            {
                task.ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                    {
                        t.Result?.Dispose();
                    }
                }, TaskScheduler.Default);
            }
        }

        _decoded.Clear();
    }
}
