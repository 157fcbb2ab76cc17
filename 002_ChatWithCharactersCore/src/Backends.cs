/*
 * Declares the abstractions the core uses for the browser window, audio playback, clipboard,
 * clocks and gain lookup, plus the session state values and an audio voice contract. TrackQueue is
 * the one concrete type: it holds a playlist, the current index and a next index that is worked
 * out ahead of time from the play order. Each change to tracks, order or position recalculates
 * that next index, so Advance only has to select it.
 */
namespace ChatWithCharacters.Core;

public interface IBrowserBackend
{
    Task<BrowserWindowIdentity> OpenAsync(BrowserSettings settings, CancellationToken cancellationToken);
    bool IsOwned(BrowserWindowIdentity window);
    void CloseOwned(BrowserWindowIdentity window);
}

public interface IAudioBackend : IAsyncDisposable
{
    Task OpenAsync(string path, CancellationToken cancellationToken);
    void Play();
    void Pause();
    void Stop();
    double Volume { get; set; }
    TimeSpan Position { get; set; }
}

public interface IClipboardBackend
{
    Task<bool> CopyAsync(string text, CancellationToken cancellationToken);
}


public enum SessionState { Idle, Selecting, Running, Switching, Saving, Exiting, Faulted, Closed }
public interface IClock { DateTimeOffset UtcNow { get; } }
public interface IPlaybackClock { TimeSpan Elapsed { get; } Task Delay(TimeSpan duration, CancellationToken token); }
public interface IAudioGainNormalizer { Task<double> GetGainAsync(string path, CancellationToken token); }

/// <summary>
/// Passing a seeded Random makes shuffle order repeatable; without one a new Random is created.
/// </summary>
public sealed class TrackQueue(Random? random = null)
{
    readonly Random random = random ?? new();
    public IReadOnlyList<string> Tracks => tracks;
    string[] tracks = [];
    public int CurrentIndex { get; private set; } = -1;
    /// <summary>
    /// Holds the index Advance will move to, or -1 when there is nothing to play.
    /// </summary>
    public int NextIndex { get; private set; } = -1;
    public string Order { get; private set; } = "repeat-all";
    public void Reset(IEnumerable<string> values, string order)
    {
        tracks = [.. values];
        SetOrder(order);
        CurrentIndex = tracks.Length == 0 ? -1 : 0;
        // SetOrder has already run PrepareNext against the old CurrentIndex, so this call
        // recomputes the next index for the new list and position.
        PrepareNext();
    }
    public void SetOrder(string order)
    {
        if (order is not ("repeat-all" or "repeat-one" or "shuffle")) throw new ArgumentException("再生方式が不正です。");
        Order = order;
        PrepareNext();
    }
    void PrepareNext()
    {
        // Repeat-one, or a list of one track, keeps the next index on the current track;
        // repeat-all wraps, so index 2 of 3 is followed by 0.
        if (tracks.Length == 0 || CurrentIndex < 0) NextIndex = -1;
        else if (Order == "repeat-one" || tracks.Length == 1) NextIndex = CurrentIndex;
        else if (Order == "repeat-all") NextIndex = (CurrentIndex + 1) % tracks.Length;
        else { var n = random.Next(tracks.Length - 1); NextIndex = n >= CurrentIndex ? n + 1 : n; }
    }
    public void Select(int index)
    {
        if (index < 0 || index >= tracks.Length) throw new ArgumentOutOfRangeException(nameof(index));
        CurrentIndex = index;
        PrepareNext();
    }
    public int Advance()
    {
        // On an empty queue this does nothing and returns -1.
        if (NextIndex >= 0) Select(NextIndex);
        return CurrentIndex;
    }
    public int Previous()
    {
        // Previous always steps back in list order, whatever the play order, and wraps: from 0 of
        // 3 it goes to (0 - 1 + 3) % 3 = 2.
        if (tracks.Length != 0) Select((CurrentIndex - 1 + tracks.Length) % tracks.Length);
        return CurrentIndex;
    }
    public void Move(int from, int to)
    {
        // Either bad index is reported under the name of the first parameter.
        if (from < 0 || from >= tracks.Length || to < 0 || to >= tracks.Length) throw new ArgumentOutOfRangeException(nameof(from));
        var list = tracks.ToList();
        var value = list[from];
        list.RemoveAt(from);
        list.Insert(to, value);
        tracks = list.ToArray();
        // Keeps CurrentIndex on the same track after the move; with current 2, moving 0 to 3
        // shifts that track left, so the index becomes 1.
        if (CurrentIndex == from) CurrentIndex = to;
        else if (from < CurrentIndex && to >= CurrentIndex) CurrentIndex--;
        else if (from > CurrentIndex && to <= CurrentIndex) CurrentIndex++;
        PrepareNext();
    }
}

public interface IAudioVoice : IDisposable
{
    Task OpenAsync(string path, CancellationToken token);
    bool IsOpen { get; }
    TimeSpan Duration { get; }
    TimeSpan Position { get; set; }
    double Volume { get; set; }
    event Action Ended;
    event Action<Exception> Failed;
    void Play();
    void Pause();
    void Close();
}
