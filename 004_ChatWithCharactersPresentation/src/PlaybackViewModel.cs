/*
 * Presents an AudioController's queue and playback state as bindable properties for a playback
 * panel and forwards each command to the controller. The constructor subscribes Refresh to the
 * controller's Changed event. Refresh rebuilds Tracks only when the queue's paths differ, then
 * raises change notifications for all derived properties. Tick raises only the position and time
 * properties, so it can be called often. Dispose removes the subscription.
 */
using System.Collections.ObjectModel;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Presentation;

public sealed record TrackItem(int Index, string Path, string Name)
{
    public override string ToString() => Name;
}

public sealed class PlaybackViewModel : ObservableObject, IDisposable
{
    private readonly AudioController controller;
    private int selected = -1;
    public ObservableCollection<TrackItem> Tracks { get; } = [];
    public int SelectedIndex { get => selected; set { selected = value; Changed(); } }
    public bool IsBusy => controller.IsBusy;
    public bool CanOperate => !IsBusy && Tracks.Count > 0;
    public bool IsPlaying => controller.IsPlaying;
    public string PlayLabel => IsPlaying ? "⏸" : "▶";
    public string CurrentTrack => Name(controller.Queue.CurrentIndex, "BGMは未設定です");
    public string NextTrack => Name(controller.Queue.NextIndex, "—");
    public string Order { get => controller.Queue.Order; set { if (value != Order) controller.SetOrder(value); } }
    /// <summary>
    /// SetVolume is called only when the value differs by more than 0.00001, so a slider writing
    /// back the same volume does not call the controller again.
    /// </summary>
    public double Volume { get => controller.Volume; set { if (Math.Abs(value - Volume) > .00001) controller.SetVolume(value); } }
    /// <summary>
    /// Returns 0 when the duration is zero or negative, which avoids a division by zero. For
    /// example, 30 s into a 120 s track gives 0.25.
    /// </summary>
    public double PositionFraction => controller.Duration <= TimeSpan.Zero ? 0 : controller.Position.TotalSeconds / controller.Duration.TotalSeconds;
    public string TimeLabel => $"{controller.Position:mm\\:ss} / {controller.Duration:mm\\:ss}";
    public PlaybackViewModel(AudioController controller) { this.controller = controller; controller.Changed += Refresh; Refresh(); }
    public void Refresh()
    {
        var previous = selected;
        // Comparing the paths in order means a reorder in the queue also counts as a change and
        // rebuilds the list.
        if (!Tracks.Select(track => track.Path).SequenceEqual(controller.Queue.Tracks))
        {
            Tracks.Clear(); for (var i = 0; i < controller.Queue.Tracks.Count; i++) Tracks.Add(new(i, controller.Queue.Tracks[i], Name(i, "")));
            // The old selection is clamped to the new list. For example, index 5 with 3 tracks
            // becomes 2, and -1 with any tracks becomes 0. An empty list gives -1, which makes
            // PlaySelectedAsync do nothing.
            selected = Tracks.Count == 0 ? -1 : Math.Clamp(previous, 0, Tracks.Count - 1); Changed(nameof(SelectedIndex));
        }
        foreach (var name in new[] { nameof(IsBusy), nameof(CanOperate), nameof(IsPlaying), nameof(PlayLabel), nameof(CurrentTrack), nameof(NextTrack), nameof(Order), nameof(Volume) }) Changed(name);
        Tick();
    }
    public void Tick() { Changed(nameof(PositionFraction)); Changed(nameof(TimeLabel)); }
    public Task PlaySelectedAsync() => selected < 0 ? Task.CompletedTask : controller.PlayIndexAsync(selected);
    public Task ToggleAsync() => controller.ToggleAsync();
    public Task NextAsync() => controller.NextAsync();
    public Task PreviousAsync() => controller.PreviousAsync();
    public Task StopAsync() => controller.StopAsync();
    public void Seek(double fraction) => controller.Seek(fraction);
    public void Move(int from, int to)
    {
        if (!CanOperate) return;
        controller.Move(from, to);
        // The selection follows the moved item to its new position.
        SelectedIndex = to;
    }
    private string Name(int index, string fallback) => index >= 0 && index < controller.Queue.Tracks.Count ? Path.GetFileName(controller.Queue.Tracks[index]) : fallback;
    public void Dispose() => controller.Changed -= Refresh;
}
