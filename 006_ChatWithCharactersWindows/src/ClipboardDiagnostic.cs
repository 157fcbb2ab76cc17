/*
 * Snapshots the clipboard, lets a text copy replace it, and then puts the snapshot back unless
 * someone else has changed the clipboard since. Capture copies the bytes of every format, but only
 * when all of them are among four accepted numeric formats and each is between 1 byte and 16 MiB.
 * CopyAsync needs a successful Capture and refuses to write if the sequence number moved after the
 * snapshot. Restore rebuilds the saved formats. Dispose runs Restore and zeroes the stored bytes.
 * Result holds a short status string for the last outcome.
 */
using System.Runtime.InteropServices;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Windows;

public sealed class ClipboardDiagnostic(nint owner) : IClipboardBackend, IDisposable
{
    /// <summary>
    /// Format number to a private copy of its global-memory bytes, filled by Capture, written back
    /// by Restore and zeroed in Dispose; an empty clipboard yields an empty dictionary, so Restore
    /// then leaves the clipboard empty.
    /// </summary>
    private readonly Dictionary<uint, byte[]> original = [];
    /// <summary>
    /// Clipboard sequence number after our last snapshot or write; any other value means another
    /// program has changed the clipboard since.
    /// </summary>
    private uint expectedSequence;
    private bool captured;
    /// <summary>
    /// Set as soon as EmptyClipboard succeeds, so Restore still runs even if SetClipboardData then
    /// fails and leaves the clipboard empty.
    /// </summary>
    private bool wrote;
    private byte[]? writtenText;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint value);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = false)] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = false)] private static extern nint GetClipboardOwner();
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint value);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint value);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint value);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint count);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint value);

    public string Result { get; private set; } = "not-run";
    public bool Capture()
    {
        if (!OpenClipboard(owner)) { Result = "busy-not-modified"; return false; }
        try
        {
            for (var format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            {
                // One unsupported format aborts the whole capture and discards formats already
                // copied, because a partial snapshot could not be restored faithfully.
                if (format is not (1 or 7 or 13 or 16)) { Result = "unsupported-format-not-modified"; original.Clear(); return false; }
                var handle = GetClipboardData(format); var size = GlobalSize(handle).ToUInt64();
                if (handle == 0 || size == 0 || size > 16_777_216) { Result = "unprotectable-not-modified"; original.Clear(); return false; }
                var pointer = GlobalLock(handle);
                if (pointer == 0) { Result = "unprotectable-not-modified"; original.Clear(); return false; }
                try { var bytes = new byte[(int)size]; Marshal.Copy(pointer, bytes, 0, bytes.Length); original.Add(format, bytes); }
                finally { GlobalUnlock(handle); }
            }
            // Read while the clipboard is still open, so no other write can slip in between the
            // copy and the number.
            expectedSequence = GetClipboardSequenceNumber();
            captured = true;
            Result = "protected-in-memory";
            return true;
        }
        finally { CloseClipboard(); }
    }
    internal static nint Allocate(byte[] bytes)
    {
        const uint moveable = 0x0002;
        var handle = GlobalAlloc(moveable, (nuint)bytes.Length);
        if (handle == 0) throw new OutOfMemoryException();
        var pointer = GlobalLock(handle);
        if (pointer == 0) { GlobalFree(handle); throw new InvalidOperationException("clipboard allocation failed"); }
        try { Marshal.Copy(bytes, 0, pointer, bytes.Length); }
        finally { GlobalUnlock(handle); }
        return handle;
    }
    public Task<bool> CopyAsync(string text, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!captured || !OpenClipboard(owner)) return Task.FromResult(false);
        try
        {
            // Another program wrote after the snapshot, so its content is kept and not
            // overwritten.
            if (GetClipboardSequenceNumber() != expectedSequence) { Result = "user-change-preserved"; return Task.FromResult(false); }
            writtenText = System.Text.Encoding.Unicode.GetBytes(text + "\0");
            var handle = Allocate(writtenText);
            // Once SetClipboardData succeeds the system owns the handle, so it is zeroed to keep
            // the finally block from freeing it; on every failure path the finally frees it. The
            // finally also refreshes expectedSequence so it reflects our own write.
            try { if (!EmptyClipboard()) return Task.FromResult(false); wrote = true; if (SetClipboardData(13, handle) == 0) return Task.FromResult(false); handle = 0; Result = "diagnostic-copy-succeeded"; return Task.FromResult(true); }
            finally { if (handle != 0) GlobalFree(handle); expectedSequence = GetClipboardSequenceNumber(); }
        }
        finally { CloseClipboard(); }
    }
    public bool Restore()
    {
        if (!wrote) return true;
        if (!OpenClipboard(owner)) { Result = "restore-busy"; return false; }
        var allocated = new Dictionary<uint, nint>();
        try
        {
            // A changed sequence number is still accepted when the clipboard holds exactly the
            // text we wrote; otherwise the newer content wins and the call reports success without
            // restoring.
            if (GetClipboardSequenceNumber() != expectedSequence && !StillOurText()) { Result = "newer-clipboard-preserved"; wrote = false; return true; }
            // Every buffer is allocated before EmptyClipboard, so an allocation failure throws
            // while the clipboard still holds our text.
            foreach (var pair in original) allocated.Add(pair.Key, Allocate(pair.Value));
            if (!EmptyClipboard()) return false;
            foreach (var format in allocated.Keys.ToArray())
            {
                if (SetClipboardData(format, allocated[format]) == 0) { Result = "restore-failed"; return false; }
                // Ownership passed to the system; the finally block frees only the entries still
                // non-zero.
                allocated[format] = 0;
            }
            wrote = false;
            Result = "restored";
            return true;
        }
        finally { foreach (var value in allocated.Values.Where(value => value != 0)) GlobalFree(value); CloseClipboard(); }
    }
    private bool StillOurText()
    {
        // Besides the owner check, every present format must be one of the four accepted ones, and
        // the UTF-16 data under format 13 must begin with the exact bytes written, including the
        // terminating null.
        if (writtenText is null || GetClipboardOwner() != owner) return false;
        for (var format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            if (format is not (1 or 7 or 13 or 16)) return false;
        var handle = GetClipboardData(13);
        if (GlobalSize(handle).ToUInt64() < (ulong)writtenText.LongLength) return false;
        var pointer = GlobalLock(handle);
        if (pointer == 0) return false;
        try { var current = new byte[writtenText.Length]; Marshal.Copy(pointer, current, 0, current.Length); return current.SequenceEqual(writtenText); }
        finally { GlobalUnlock(handle); }
    }
    /// <summary>
    /// Restore runs first because it needs the saved bytes, which are then wiped and cleared.
    /// </summary>
    public void Dispose() { Restore(); foreach (var value in original.Values) Array.Clear(value); original.Clear(); if (writtenText is not null) Array.Clear(writtenText); }
}
