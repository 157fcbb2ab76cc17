using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ChatWithCharacters.App;

/// <summary>
/// Copies what the screen shows where an element of this program's own window lies, so a diagnostic sees
/// the composed output (video included) rather than WPF's rendering of the visual tree.
/// </summary>
public static class OwnedWindowCapture
{
    [StructLayout(LayoutKind.Sequential)] private struct Point32 { public int X, Y; }
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(Point32 point);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint value);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint value);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    private const uint SourceCopy = 0x00CC0020, CaptureBlt = 0x40000000;

    /// <summary>
    /// Throws InvalidOperationException when the element is not on screen or another program's window
    /// covers its centre, and Win32Exception (an ExternalException) when the screen cannot be read.
    /// </summary>
    public static BitmapSource Capture(FrameworkElement visual)
    {
        if (!visual.IsVisible || visual.ActualWidth < 1 || visual.ActualHeight < 1) throw new InvalidOperationException("The element is not visible.");
        // PointToScreen throws InvalidOperationException itself when the element has no window.
        var topLeft = visual.PointToScreen(new WinPoint(0, 0));
        var bottomRight = visual.PointToScreen(new WinPoint(visual.ActualWidth, visual.ActualHeight));
        int x = (int)Math.Round(topLeft.X), y = (int)Math.Round(topLeft.Y);
        int width = (int)Math.Round(bottomRight.X) - x, height = (int)Math.Round(bottomRight.Y) - y;
        GetWindowThreadProcessId(WindowFromPoint(new Point32 { X = x + width / 2, Y = y + height / 2 }), out var owner);
        if (owner != Environment.ProcessId) throw new InvalidOperationException("Another window covers the element.");
        nint screen = GetDC(0), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, width, height);
        var previous = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, screen, x, y, SourceCopy | CaptureBlt)) throw new Win32Exception(Marshal.GetLastWin32Error());
            SelectObject(memory, previous);
            var result = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            result.Freeze();
            return result;
        }
        finally
        {
            SelectObject(memory, previous);
            DeleteObject(bitmap); DeleteDC(memory); ReleaseDC(0, screen);
        }
    }
}
