using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ChatWithCharacters.Presentation;

namespace ChatWithCharacters.App;

/// <summary>The work area of the monitor a window is on, in device-independent pixels.</summary>
public static class ScreenMetrics
{
    [StructLayout(LayoutKind.Sequential)] private struct Rect32 { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect32 Monitor, Work; public int Flags; }
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    private const uint DefaultToNearest = 2;

    /// <summary>A window without a handle yet is measured through its owner, else the primary work area is used.</summary>
    public static WorkArea Work(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 && window.Owner is { } owner) return Work(owner);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (handle == 0 || !GetMonitorInfo(MonitorFromWindow(handle, DefaultToNearest), ref info))
        {
            var primary = SystemParameters.WorkArea;
            return new(primary.X, primary.Y, primary.Width, primary.Height);
        }
        var dpi = VisualTreeHelper.GetDpi(window);
        return new(info.Work.Left / dpi.DpiScaleX, info.Work.Top / dpi.DpiScaleY,
            (info.Work.Right - info.Work.Left) / dpi.DpiScaleX, (info.Work.Bottom - info.Work.Top) / dpi.DpiScaleY);
    }

    /// <summary>Shrinks the requested size, and the minimum size, to what the work area holds.</summary>
    public static void Fit(Window window, double width, double height)
    {
        var work = Work(window);
        window.MinWidth = Math.Min(window.MinWidth, work.Width);
        window.MinHeight = Math.Min(window.MinHeight, work.Height);
        window.Width = Math.Min(width, work.Width);
        window.Height = Math.Min(height, work.Height);
    }

    public static string Description(Window window)
    {
        var work = Work(window);
        return $"画面の作業領域：{work.Width:0}×{work.Height:0}（左上 {work.X:0}, {work.Y:0}）・表示倍率 {VisualTreeHelper.GetDpi(window).DpiScaleX * 100:0}%";
    }
}
