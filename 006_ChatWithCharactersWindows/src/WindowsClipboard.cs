using System.Runtime.InteropServices;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Windows;

/// <summary>
/// Puts Unicode text on the clipboard in one attempt and returns false when another program holds it
/// open; PromptTransfer decides whether to try again.
/// </summary>
public sealed class WindowsClipboard : IClipboardBackend
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint value);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint value);

    public Task<bool> CopyAsync(string text, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // CF_UNICODETEXT (13) needs its terminating NUL inside a GMEM_MOVEABLE block, which the system
        // takes over once SetClipboardData succeeds.
        var handle = ClipboardDiagnostic.Allocate(System.Text.Encoding.Unicode.GetBytes(text + "\0"));
        try
        {
            // A NULL owner would make EmptyClipboard leave no owner and SetClipboardData fail, so the
            // process's main window owns the text.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            if (!OpenClipboard(process.MainWindowHandle)) return Task.FromResult(false);
            try
            {
                if (!EmptyClipboard() || SetClipboardData(13, handle) == 0) return Task.FromResult(false);
                handle = 0;
                return Task.FromResult(true);
            }
            finally { CloseClipboard(); }
        }
        finally { if (handle != 0) GlobalFree(handle); }
    }
}
