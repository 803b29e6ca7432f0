/*
 * Lists the attached displays through Win32. EnumDisplayMonitors calls back once per monitor. The
 * callback asks GetMonitorInfo for the device name, full bounds and primary flag, and
 * GetDpiForMonitor for the effective DPI. It then appends a MonitorInfo to a list, which
 * GetMonitors returns once the enumeration has finished.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace PixelPfusch.App.Platform;

/// <summary>One display: Bounds in device pixels, DpiScale 1 at 96 dpi.</summary>
public sealed record MonitorInfo(string DeviceName, Int32Rect Bounds, double DpiScale, bool IsPrimary);

public static class MonitorService
{
    private const uint MONITORINFOF_PRIMARY = 1;
    private const int MDT_EFFECTIVE_DPI = 0;

    /// <summary>
    /// Sequential Unicode layout matches the native struct, so szDevice marshals as an inline
    /// string of up to 32 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public Native.RECT rcMonitor, rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref Native.RECT rect, nint data);

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX info);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>All monitors in the system's enumeration order.</summary>
    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var list = new List<MonitorInfo>();
        EnumDisplayMonitors(0, 0, (nint h, nint _, ref Native.RECT _, nint _) =>
        {
            // GetMonitorInfo reads cbSize to learn which struct it was given, so it must hold the
            // marshalled size of the extended struct for szDevice to be filled.
            var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // A monitor whose info cannot be read is skipped, and returning true keeps the
            // enumeration going.
            if (!GetMonitorInfo(h, ref mi)) return true;
            var r = mi.rcMonitor;
            // A failed DPI query (HRESULT < 0) counts as 96 dpi.
            double dpi = GetDpiForMonitor(h, MDT_EFFECTIVE_DPI, out var dpiX, out _) >= 0 && dpiX > 0 ? dpiX / 96.0 : 1;
            // RECT holds edges but Int32Rect wants a size. A monitor from 1920,0 to 3840,1080
            // becomes x 1920, y 0, width 1920 and height 1080.
            list.Add(new MonitorInfo(mi.szDevice, new Int32Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), dpi, (mi.dwFlags & MONITORINFOF_PRIMARY) != 0));
            return true;
        }, 0);
        return list;
    }
}
