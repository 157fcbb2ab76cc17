using System.Runtime.ExceptionServices;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Presentation;

/// <summary>
/// Plays a mode's BGM playlist and chime. Operations run one at a time; a newer mode transition, fade-out
/// or stop supersedes an older one, which then ends quietly. At most two BGM voices are open: the current
/// one and the one fading out.
/// </summary>
public sealed class AudioController(Func<IAudioVoice> createVoice, IAudioGainNormalizer normalizer, IPlaybackClock clock, Func<string, string> resolve)
{
    /// <summary>Level is the fade factor 0..1; the voice volume is Level × Volume × the track's loudness gain.</summary>
    private sealed class Bgm(IAudioVoice voice, double gain) { public IAudioVoice Voice { get; } = voice; public double Gain { get; } = gain; public double Level; }
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(30);
    private readonly List<Bgm> voices = [];
    private readonly SemaphoreSlim gate = new(1, 1);
    private CancellationTokenSource? transition, pendingChime;
    private Bgm? current;
    private IAudioVoice? chime;
    private bool playing;
    private int busy;

    public TrackQueue Queue { get; } = new();
    public event Action? Changed;
    /// <summary>Failures of work nobody awaits (track advance, chime), as user-facing text.</summary>
    public event Action<string>? Notice;
    public bool IsBusy => busy > 0;
    public bool IsLoaded => current is not null;
    public bool IsPlaying => playing && current is not null;
    public double Volume { get; private set; } = .5;
    public TimeSpan Duration => current?.Voice.Duration ?? TimeSpan.Zero;
    public TimeSpan Position => current?.Voice.Position ?? TimeSpan.Zero;
    public int OpenBgmVoices => voices.Count;
    /// <summary>Each open BGM voice's fade level times Volume, before the loudness gain.</summary>
    public IEnumerable<double> BgmVolumes => [.. voices.Select(bgm => bgm.Level * Volume)];
    public bool ChimeLoaded => chime is not null;
    public TimeSpan ChimePosition => chime?.Position ?? TimeSpan.Zero;

    public void SetOrder(string order) { Queue.SetOrder(order); Changed?.Invoke(); }
    public void SetVolume(double volume) { Volume = Math.Clamp(volume, 0, 1); foreach (var bgm in voices) Apply(bgm); Changed?.Invoke(); }
    public void Seek(double fraction) { if (current is not null) { current.Voice.Position = Duration * Math.Clamp(fraction, 0, 1); Changed?.Invoke(); } }
    public void Move(int from, int to) { Queue.Move(from, to); Changed?.Invoke(); }
    public Task PlayIndexAsync(int index) => Run(token => { Queue.Select(index); return Switch(token); });
    public Task NextAsync() => Run(token => { Queue.Advance(); return Switch(token); });
    public Task PreviousAsync() => Run(token => { Queue.Previous(); return Switch(token); });
    public Task ToggleAsync() => Run(token =>
    {
        if (current is null) return Switch(token);
        if (playing) current.Voice.Pause(); else current.Voice.Play();
        playing = !playing; return Task.CompletedTask;
    });
    public Task StopAsync() => Run(_ => { CloseAll(); return Task.CompletedTask; }, supersede: true);
    /// <summary>Fades the current BGM out, then closes every voice including the chime.</summary>
    public Task FadeOutAsync(double seconds, CancellationToken ct = default) => Run(async token =>
    {
        pendingChime?.Cancel(); CloseStale();
        try { if (current is not null) await Ramp(current, null, seconds, token); }
        finally { CloseAll(); }
    }, ct, true);

    /// <summary>
    /// Loads the mode's playlist and volume, opens its first track when AutoPlay is set and cross-fades from
    /// the old BGM. The chime follows the fade after its delay, without holding this call up. A track that
    /// fails to open still lets the old BGM fade out before the failure is thrown.
    /// </summary>
    public Task ApplyModeAsync(ModeSettings mode, double fadeSeconds, bool playChime, CancellationToken ct) => Run(async token =>
    {
        pendingChime?.Cancel(); CloseStale();
        Volume = mode.Bgm.Volume;
        Queue.Reset(mode.Bgm.Playlist, mode.Bgm.PlayOrder);
        var old = current; current = null; playing = false;
        ExceptionDispatchInfo? failure = null;
        if (mode.Bgm.AutoPlay && Queue.CurrentIndex >= 0)
        {
            try { current = await Open(Queue.CurrentIndex, 0, token); playing = true; }
            catch (Exception exception) when (exception is not OperationCanceledException) { failure = ExceptionDispatchInfo.Capture(exception); }
        }
        Changed?.Invoke();
        await Ramp(old, current, fadeSeconds, token);
        if (old is not null) Close(old);
        failure?.Throw();
        if (playChime && mode.Chime.Enabled && mode.Chime.Path.Length > 0)
        {
            pendingChime = new();
            _ = Report(Chime(mode.Chime, pendingChime.Token));
        }
    }, ct, true);

    /// <summary>Returns once no operation is running or waiting.</summary>
    public async Task WaitForIdleAsync() { while (busy > 0) await clock.Delay(Step, CancellationToken.None); }

    private async Task Run(Func<CancellationToken, Task> action, CancellationToken ct = default, bool supersede = false)
    {
        CancellationTokenSource? mine = null;
        if (supersede) { transition?.Cancel(); mine = transition = CancellationTokenSource.CreateLinkedTokenSource(ct); }
        var token = mine?.Token ?? ct;
        busy++; Changed?.Invoke();
        try
        {
            await gate.WaitAsync(token);
            try { await action(token); } finally { gate.Release(); }
        }
        catch (OperationCanceledException) when (mine is not null && mine.IsCancellationRequested && !ct.IsCancellationRequested) { }
        finally
        {
            busy--;
            if (mine is not null) { if (transition == mine) transition = null; mine.Dispose(); }
            Changed?.Invoke();
        }
    }

    /// <summary>Replaces the BGM at once (no fade) with the queue's current track.</summary>
    private async Task Switch(CancellationToken token)
    {
        foreach (var bgm in voices.ToArray()) Close(bgm);
        current = null; playing = false;
        if (Queue.CurrentIndex >= 0) { current = await Open(Queue.CurrentIndex, 1, token); playing = true; }
    }

    private async Task<Bgm> Open(int index, double level, CancellationToken token)
    {
        var path = resolve(Queue.Tracks[index]);
        var voice = createVoice();
        Bgm bgm;
        try
        {
            await voice.OpenAsync(path, token);
            bgm = new(voice, await normalizer.GetGainAsync(path, token)) { Level = level };
        }
        catch { voice.Dispose(); throw; }
        // An ended track advances the queue, unless a mode transition replaced it meanwhile; a fading-out
        // voice that ends is left to its fade.
        voice.Ended += () => { if (current == bgm) _ = Report(Run(token => { if (current != bgm) return Task.CompletedTask; Queue.Advance(); return Switch(token); })); };
        voice.Failed += exception => { if (voices.Contains(bgm)) { if (current == bgm) { current = null; playing = false; } Close(bgm); Changed?.Invoke(); Notice?.Invoke(exception.Message); } };
        voices.Add(bgm); Apply(bgm); voice.Play();
        return bgm;
    }

    /// <summary>Moves the old voice from its level to 0 and the new one from 0 to 1 over the given time.</summary>
    private async Task Ramp(Bgm? from, Bgm? to, double seconds, CancellationToken token)
    {
        if (from is null && to is null) return;
        var start = clock.Elapsed; var initial = from?.Level ?? 0;
        while (true)
        {
            var done = seconds <= 0 ? 1 : Math.Min(1, (clock.Elapsed - start).TotalSeconds / seconds);
            if (from is not null) { from.Level = initial * (1 - done); Apply(from); }
            if (to is not null) { to.Level = done; Apply(to); }
            if (done >= 1) return;
            await clock.Delay(Step, token);
        }
    }

    private async Task Chime(ChimeSettings settings, CancellationToken token)
    {
        await clock.Delay(TimeSpan.FromSeconds(settings.DelaySeconds), token);
        CloseChime();
        var voice = createVoice();
        try { await voice.OpenAsync(resolve(settings.Path), token); } catch { voice.Dispose(); throw; }
        voice.Ended += () => { if (chime == voice) { CloseChime(); Changed?.Invoke(); } };
        voice.Failed += exception => { if (chime == voice) { CloseChime(); Changed?.Invoke(); Notice?.Invoke(exception.Message); } };
        voice.Volume = settings.Volume; chime = voice; voice.Play();
        Changed?.Invoke();
    }

    private async Task Report(Task task)
    {
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (ModeSession.Operational(exception)) { Notice?.Invoke(exception.Message); }
    }

    private void Apply(Bgm bgm) => bgm.Voice.Volume = Math.Clamp(bgm.Level * Volume * bgm.Gain, 0, 1);
    /// <summary>Voices left fading by a superseded transition are closed before a new one starts.</summary>
    private void CloseStale() { foreach (var bgm in voices.Where(bgm => bgm != current).ToArray()) Close(bgm); }
    private void Close(Bgm bgm) { voices.Remove(bgm); bgm.Voice.Close(); bgm.Voice.Dispose(); }
    private void CloseChime() { if (chime is null) return; chime.Close(); chime.Dispose(); chime = null; }
    private void CloseAll()
    {
        pendingChime?.Cancel();
        foreach (var bgm in voices.ToArray()) Close(bgm);
        current = null; playing = false; CloseChime();
    }
}
