using ChatWithCharacters.Core;

namespace ChatWithCharacters.Presentation;

/// <summary>Copies a prompt, retrying while another program holds the clipboard.</summary>
public sealed class PromptTransfer(IClipboardBackend clipboard, IPlaybackClock? clock)
{
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Five tries with a short pause between them; false when none succeeded. Cancellation throws at once,
    /// also during a pause.
    /// </summary>
    public async Task<bool> CopyAsync(string text, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (await clipboard.CopyAsync(text, ct)) return true;
            if (attempt == 5) return false;
            await (clock?.Delay(Pause, ct) ?? Task.Delay(Pause, ct));
        }
    }
}

/// <summary>The real clock: Stopwatch time and Task.Delay.</summary>
public sealed class PlaybackClock : IPlaybackClock
{
    private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
    public TimeSpan Elapsed => watch.Elapsed;
    public Task Delay(TimeSpan duration, CancellationToken token) => Task.Delay(duration, token);
}
