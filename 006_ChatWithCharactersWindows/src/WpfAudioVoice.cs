using System.Windows.Media;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Windows;

/// <summary>
/// One WPF MediaPlayer of its own. It is created and used on a Dispatcher thread, which raises its
/// events, so open, end and failure arrive on that thread.
/// </summary>
public sealed class WpfAudioVoice : IAudioVoice
{
    private readonly MediaPlayer player = new();
    private TaskCompletionSource? opening;
    public event Action? Ended;
    public event Action<Exception>? Failed;
    public bool IsOpen { get; private set; }
    public TimeSpan Duration => player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : TimeSpan.Zero;
    public TimeSpan Position { get => player.Position; set => player.Position = value; }
    public double Volume { get => player.Volume; set => player.Volume = value; }

    public WpfAudioVoice()
    {
        // HasAudio is known once the media has opened; a file without sound fails the open, and
        // MediaController recognises this text.
        player.MediaOpened += (_, _) =>
        {
            if (player.HasAudio) opening?.TrySetResult();
            else opening?.TrySetException(new InvalidDataException("音声トラックがありません。"));
        };
        // A failure while opening fails the open; a later one is reported through Failed.
        player.MediaFailed += (_, e) =>
        {
            if (opening is { Task.IsCompleted: false } pending) pending.TrySetException(e.ErrorException);
            else Failed?.Invoke(e.ErrorException);
        };
        player.MediaEnded += (_, _) => Ended?.Invoke();
    }

    public async Task OpenAsync(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        IsOpen = false;
        var pending = opening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (token.Register(() => pending.TrySetCanceled(token)))
        {
            player.Open(new Uri(Path.GetFullPath(path)));
            // A failed or cancelled open closes the player so the file is not left locked.
            try { await pending.Task; }
            catch { player.Close(); throw; }
        }
        IsOpen = true;
    }
    public void Play() => player.Play();
    public void Pause() => player.Pause();
    /// <summary>Stops playback and releases the file.</summary>
    public void Close()
    {
        player.Close();
        IsOpen = false;
    }
    public void Dispose() => Close();
}
