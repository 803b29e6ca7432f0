using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelPfusch.Host;
using PixelPfusch.Rendering;

namespace PixelPfusch.App.Platform;

/// <summary>
/// A native window (borderless topmost on one monitor, or a child of the preview box) showing the
/// art: backdrop and frame are composed into a bitmap at art size, which is drawn scale times as
/// large with nearest-neighbour sampling and cropped like PixelScale.CropOffset says.
/// </summary>
public sealed class ScreenWindow : IDisposable
{
    private const int WS_POPUP = unchecked((int)0x80000000), WS_CHILD = 0x40000000, WS_EX_TOPMOST = 0x8;
    private const int SW_SHOW = 5, SW_SHOWNA = 8;

    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hWnd, out Native.RECT rect);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);

    private readonly HwndSource _source;
    private readonly bool _preview;
    private readonly Canvas _root = new() { Background = Brushes.Black, ClipToBounds = true };
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private ArtCompositor? _compositor;
    private WriteableBitmap? _bitmap;
    private Backdrop? _backdrop;

    /// <summary>"key", "close", "mouse button" or "wheel"; never raised in the preview.</summary>
    public event Action<string>? InputDetected;
    public event Action? MouseMoved;
    /// <summary>The window is gone, by Dispose or from outside (e.g. the preview's parent closed).</summary>
    public event Action? Destroyed;

    private ScreenWindow(HwndSourceParameters parameters, bool preview)
    {
        _preview = preview;
        _source = new HwndSource(parameters);
        _source.AddHook(Hook);
        _source.Disposed += (_, _) => Destroyed?.Invoke();
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        _root.Children.Add(_image);
        _source.RootVisual = _root;
    }

    public static ScreenWindow CreateFullScreen(Int32Rect bounds) => new(new HwndSourceParameters("PixelPfusch")
    {
        WindowStyle = WS_POPUP, ExtendedWindowStyle = WS_EX_TOPMOST,
        PositionX = bounds.X, PositionY = bounds.Y, Width = bounds.Width, Height = bounds.Height
    }, false);

    public static ScreenWindow CreatePreview(nint parent)
    {
        GetClientRect(parent, out var r);
        return new(new HwndSourceParameters("PixelPfusch", r.Right, r.Bottom) { WindowStyle = WS_CHILD, ParentWindow = parent }, true);
    }

    public nint Handle => _source.Handle;
    public int ClientWidth => GetClientRect(Handle, out var r) ? r.Right : 0;
    public int ClientHeight => GetClientRect(Handle, out var r) ? r.Bottom : 0;

    /// <summary>The preview is shown without taking the focus from the settings dialog.</summary>
    public void Show() => ShowWindow(Handle, _preview ? SW_SHOWNA : SW_SHOW);

    public void Configure(int artW, int artH, int scale, Backdrop? backdrop)
    {
        _compositor = new ArtCompositor(artW, artH);
        _bitmap = new WriteableBitmap(artW, artH, 96, 96, PixelFormats.Bgr32, null);
        _backdrop = backdrop;
        var (cx, cy) = PixelScale.CropOffset(artW, artH, scale, ClientWidth, ClientHeight);
        // Sizes are given in device pixels and converted to WPF units for this window's DPI.
        var d = _source.CompositionTarget.TransformFromDevice;
        _image.Source = _bitmap;
        _image.Width = artW * scale * d.M11;
        _image.Height = artH * scale * d.M22;
        Canvas.SetLeft(_image, -cx * d.M11);
        Canvas.SetTop(_image, -cy * d.M22);
    }

    /// <summary>Composes backdrop and frame (null: backdrop only) and copies only the changed rectangles.</summary>
    public void Present(FrameBuffer? frame)
    {
        if (_compositor is null || _bitmap is null) return;
        foreach (var r in _compositor.Compose(_backdrop, frame))
            _bitmap.WritePixels(new Int32Rect(r.X, r.Y, r.W, r.H), _compositor.Pixels, _compositor.Width * 4, r.X, r.Y);
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case 0x0200: MouseMoved?.Invoke(); break;                                // WM_MOUSEMOVE
            case 0x0100 or 0x0104: Input("key"); break;                              // WM_KEYDOWN, WM_SYSKEYDOWN
            case 0x0201 or 0x0204 or 0x0207 or 0x020B: Input("mouse button"); break; // L, R, M, X button down
            case 0x020A or 0x020E: Input("wheel"); break;                            // WM_MOUSEWHEEL, WM_MOUSEHWHEEL
            case 0x0010: Input("close"); break;                                      // WM_CLOSE
        }
        return 0;
    }

    // A click into the control panel's preview box must not end the preview.
    private void Input(string reason) { if (!_preview) InputDetected?.Invoke(reason); }

    public void Dispose() => _source.Dispose();
}
