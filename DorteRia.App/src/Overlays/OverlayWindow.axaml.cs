using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using DorteRia.App.ViewModels;
using DorteRia.Core.Services;
using SkiaSharp;

namespace DorteRia.App.Overlays;

/// <summary>
/// One monitor's break screen. It covers <see cref="TargetBounds"/>, stays on top, and can only be
/// closed while the shared view model allows it, so a break cannot be dismissed by the window system.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>GIF frames with no delay are shown this long, as browsers do.</summary>
    private static readonly TimeSpan DefaultFrameDelay = TimeSpan.FromMilliseconds(100);

    private DispatcherTimer? _animation;
    private List<(Bitmap Frame, TimeSpan Delay)> _frames = [];
    private int _frameIndex;
    private int _backgroundRequest;

    public OverlayWindow()
    {
        InitializeComponent();
        Closing += (_, e) =>
        {
            if (DataContext is OverlayViewModel { AllowClose: false })
            {
                e.Cancel = true;
            }
        };
        Closed += (_, _) => StopAnimation();
    }

    /// <summary>The monitor area in pixels that this window must cover.</summary>
    public PixelRect TargetBounds { get; set; }

    public Action? ClosePreviewRequested { get; set; }

    /// <summary>
    /// Puts the window back over its monitor and on top, in case it was moved, resized, minimized or
    /// covered since the last check.
    /// </summary>
    public void EnsurePinned()
    {
        if (TargetBounds.Width > 0 && TargetBounds.Height > 0)
        {
            Position = TargetBounds.Position;
            var size = TargetBounds.Size.ToSize(RenderScaling);
            Width = size.Width;
            Height = size.Height;
        }

        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }

        // Setting Topmost to its current value does nothing, so it is cleared first to raise the
        // window again.
        Topmost = false;
        Topmost = true;
    }

    /// <summary>
    /// Shows the picture for this monitor: the decoded still at once, then, for an animated GIF,
    /// its frames in a loop.
    /// </summary>
    public async void ShowBackground(BreakBackgrounds backgrounds, string path, int width)
    {
        StopAnimation();
        var request = ++_backgroundRequest;
        try
        {
            var still = await backgrounds.Decode(path, width);
            if (request != _backgroundRequest)
            {
                return;
            }

            BackgroundImage.Source = still;
            if (!BreakImagePicker.IsAnimated(path) || await BreakBackgrounds.ReadAnimated(path) is not { } bytes)
            {
                return;
            }

            var frames = await Task.Run(() => DecodeFrames(bytes));
            // The window may have been closed, or given another picture, while the frames decoded.
            if (frames.Count < 2 || !IsVisible || request != _backgroundRequest)
            {
                frames.ForEach(f => f.Frame.Dispose());
                return;
            }

            _frames = frames;
            _frameIndex = 0;
            _animation = new DispatcherTimer { Interval = frames[0].Delay };
            _animation.Tick += (_, _) => NextFrame();
            BackgroundImage.Source = frames[0].Frame;
            _animation.Start();
        }
        catch (Exception ex)
        {
            CrashLog.Write("overlay.background " + Path.GetFileName(path), ex);
        }
    }

    private void NextFrame()
    {
        if (_animation is null || _frames.Count == 0)
        {
            return;
        }

        _frameIndex = (_frameIndex + 1) % _frames.Count;
        BackgroundImage.Source = _frames[_frameIndex].Frame;
        _animation.Interval = _frames[_frameIndex].Delay;
    }

    private void StopAnimation()
    {
        _backgroundRequest++;
        _animation?.Stop();
        _animation = null;
        if (_frames.Count > 0)
        {
            BackgroundImage.Source = null;
            _frames.ForEach(f => f.Frame.Dispose());
            _frames = [];
        }
    }

    /// <summary>
    /// Decodes every frame of an animated image, composing each onto the frame it builds on, as
    /// the codec's RequiredFrame says.
    /// </summary>
    private static List<(Bitmap Frame, TimeSpan Delay)> DecodeFrames(byte[] bytes)
    {
        var frames = new List<(Bitmap, TimeSpan)>();
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null || codec.FrameCount < 2)
        {
            return frames;
        }

        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var decoded = new SKBitmap?[codec.FrameCount];
        try
        {
            for (var i = 0; i < codec.FrameCount; i++)
            {
                var frameInfo = codec.FrameInfo[i];
                var required = frameInfo.RequiredFrame;
                SKBitmap bitmap;
                if (required >= 0 && decoded[required] is { } prior)
                {
                    bitmap = prior.Copy();
                }
                else
                {
                    // A frame that builds on nothing expects a cleared canvas outside its own rectangle.
                    bitmap = new SKBitmap(info);
                    bitmap.Erase(SKColors.Transparent);
                }
                codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, required));
                decoded[i] = bitmap;

                var delay = frameInfo.Duration > 10 ? TimeSpan.FromMilliseconds(frameInfo.Duration) : DefaultFrameDelay;
                frames.Add((new Bitmap(PixelFormats.Bgra8888, AlphaFormat.Premul, bitmap.GetPixels(),
                    new PixelSize(info.Width, info.Height), new Vector(96, 96), bitmap.RowBytes), delay));
            }
        }
        finally
        {
            foreach (var bitmap in decoded)
            {
                bitmap?.Dispose();
            }
        }

        return frames;
    }

    private void OnClosePreviewClick(object? sender, RoutedEventArgs e) => ClosePreviewRequested?.Invoke();
}
