using System.Runtime.InteropServices;

namespace PixelPfusch.App.Platform;

/// <summary>The user32 calls the screensaver host makes.</summary>
public static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    [DllImport("user32.dll")] public static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern int ShowCursor(bool show);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    /// <summary>0 when the handle is invalid.</summary>
    [DllImport("user32.dll")] public static extern int GetDpiForWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

    /// <summary>Tick count of the last keyboard or mouse input in the session, 0 if unknown.</summary>
    public static uint LastInputTick()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        return GetLastInputInfo(ref info) ? info.dwTime : 0;
    }

    /// <summary>True while any key or mouse button (virtual keys 1–254) is held.</summary>
    public static bool AnyKeyDown()
    {
        // The high bit, i.e. a negative value, means the key is down now.
        for (int vk = 1; vk < 255; vk++)
            if (GetAsyncKeyState(vk) < 0) return true;
        return false;
    }
}
