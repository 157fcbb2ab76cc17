/*
 * Shows one media file at a time on a clipped WPF grid. Still images and GIFs are decoded off the
 * UI thread and then swapped in, while MP4 and WMV frames are pumped into one writable bitmap and
 * the video's sound is started separately. Each ApplyAsync call increments a generation counter,
 * cancels the previous load and tears down the old visual through ResetVisual. Every asynchronous
 * continuation compares its captured generation with the current one and drops results from older
 * requests. A render-priority timer steps GIF frames, zoom and pan are transforms on the inner
 * grid, and failures become a visible message and often the Notice event.
 */
namespace ChatWithCharacters.Windows;

using ChatWithCharacters.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;

/// <summary>
/// WindowにPNG、JPEG、GIF、MP4、WMVを表示する。GIFのフレームとループ位置は共通タイマーとディレイで制御する。
/// </summary>
public sealed class MediaController : IDisposable
{
    /// <summary>
    /// Maps the configured path to a file path, which is then checked with File.Exists before any
    /// reading.
    /// </summary>
    private readonly Func<string, string> resolve;
    /// <summary>
    /// Holds the image and carries the zoom and pan transforms; the message is a sibling added
    /// after it, so it draws on top and is never scaled or moved.
    /// </summary>
    private readonly Grid content = new();
    private readonly Image image = new();
    private readonly ScaleTransform scale = new();
    private readonly TranslateTransform translate = new();
    private readonly TextBlock message = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
    };
    /// <summary>
    /// Runs only for GIFs with more than one frame; each tick rewrites Interval, so the timer
    /// follows per-frame delays.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render);
    private AnimatedGif? gif;
    private LoopingVideoDecoder? video;
    private WpfAudioVoice? videoSound;
    private CancellationTokenSource? videoSoundStop;
    /// <summary>
    /// Set after sound fails to open so later loop passes stop retrying; ResetVisual clears it.
    /// </summary>
    private bool videoSoundUnavailable;
    private CancellationTokenSource? loading;
    private MediaSettings? current;
    /// <summary>
    /// Incremented by ApplyAsync and Dispose; asynchronous work captures it and discards its result
    /// once the values differ.
    /// </summary>
    private long generation;
    private bool disposed;
    public event Action<string>? Notice;
    /// <summary>素材、表示方法、再生を表示する装飾つきの描画場所。</summary>
    public Grid Surface { get; } = new() { ClipToBounds = true };
    public int FrameCount => gif?.Count ?? 0;
    public int FrameIndex { get; private set; }
    public int GifLoops { get; private set; }
    public Stretch CurrentStretch => image.Stretch;
    public BitmapSource? CurrentBitmap => image.Source as BitmapSource;
    /// <summary>動画が末尾から0秒へ戻った回数。</summary>
    public int VideoLoops { get; private set; }
    public bool VideoOpened { get; private set; }
    public int VideoOpenNotifications { get; private set; }
    public int ActiveVideoPlayers => video is not null ? 1 : 0;
    public long VideoFrameUpdates { get; private set; }
    public long VideoBusyFrames { get; private set; }
    public double VideoDecodeMilliseconds { get; private set; }
    public double VideoDueMilliseconds { get; private set; }
    /// <summary>
    /// Reads static counters of the decoder type, so it covers every decoder in the process, not
    /// only this controller's.
    /// </summary>
    public int PendingVideoResources => LoopingVideoDecoder.ActiveWorkers + LoopingVideoDecoder.LiveFrames;
    public bool VideoMuted => current?.VideoMuted ?? true;
    public TimeSpan VideoPosition { get; private set; }
    /// <summary>
    /// The render tier is kept in the high word of RenderCapability.Tier, hence the shift by 16.
    /// </summary>
    public string VideoVisualState => video is null ? "no active video" :
        $"bitmap={image.Source?.Width}x{image.Source?.Height}, visible={image.IsVisible}, attached={PresentationSource.FromVisual(image) is not null}, frameUpdates={VideoFrameUpdates}, renderTier={RenderCapability.Tier >> 16}";

    public string Status => message.Text;
    public int ActiveTimers => timer.IsEnabled ? 1 : 0;
    public MediaSettings ViewSettings => current ?? new MediaSettings();

    public MediaController(Func<string, string> resolve)
    {
        this.resolve = resolve;
        // Pan offsets are multiplied by the surface's actual size, so they are recomputed whenever
        // it resizes.
        Surface.SizeChanged += (_, _) => ApplyView();
        content.RenderTransform = new TransformGroup { Children = { scale, translate } };
        // Centers the origin so zoom scales around the middle of the surface.
        content.RenderTransformOrigin = new Point(.5, .5);
        content.Children.Add(image);
        Surface.Children.Add(content);
        Surface.Children.Add(message);
        message.Text = "モードを開始すると素材を表示します。";
        timer.Tick += Tick;
    }
    /// <summary>
    /// Advances with wraparound: with 3 frames, index 2 becomes 0 and GifLoops rises by one; the
    /// next interval is the delay of the frame just shown.
    /// </summary>
    private void Tick(object? sender, EventArgs _)
    {
        if (gif == null || disposed) return;
        try
        {
            FrameIndex = (FrameIndex + 1) % gif.Count;
            if (FrameIndex == 0) GifLoops++;
            image.Source = gif.Render(FrameIndex);
            timer.Interval = gif.Delays[FrameIndex];
        }
        catch (Exception exception) when (Recoverable(exception))
        {
            ResetVisual();
            SetMessage("GIFのフレームを表示できません。" + exception.Message, true);
        }
    }
    /// <summary>
    /// Exceptions of these types become on-screen messages; any other type propagates to the
    /// caller.
    /// </summary>
    private static bool Recoverable(Exception? error) => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or InvalidOperationException or ExternalException or FormatException or InvalidDataException;
    private void SetMessage(string text, bool notify = false)
    {
        message.Text = text;
        message.Visibility = Visibility.Visible;
        if (notify) Notice?.Invoke(text);
    }
    /// <summary>素材の読み込みを背景で行い、完成したら表示へ置き換える。</summary>
    public async Task ApplyAsync(MediaSettings settings, bool force = false, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!force && current == settings) return;
        current = settings;
        long id = ++generation;
        loading?.Cancel();
        CancellationTokenSource mine = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loading = mine; CancellationToken token = mine.Token;
        ResetVisual();
        SetMessage("素材を読み込んでいます…");
        try
        {
            // An unknown Fit value throws ArgumentException, which counts as recoverable and ends
            // as a message.
            Stretch stretch = settings.Fit switch { "contain" => Stretch.Uniform, "cover" => Stretch.UniformToFill, "fill" => Stretch.Fill, _ => throw new ArgumentException("表示方法が不正です。") };
            image.Stretch = stretch; ApplyView(settings);
            if (string.IsNullOrEmpty(settings.Path)) { SetMessage("素材が設定されていません。"); return; }
            string path = resolve(settings.Path);
            if (!File.Exists(path)) { SetMessage("素材ファイルが見つかりません。設定の素材パスを確認してください。", true); return; }
            string extension = Path.GetExtension(path).ToLowerInvariant();
            token.ThrowIfCancellationRequested();
            // The video decoder is created synchronously here; its frames arrive later through the
            // pump.
            if (extension is ".mp4" or ".wmv") { OpenVideo(path, settings, stretch, id); return; }
            if (extension is not (".png" or ".jpg" or ".jpeg" or ".gif")) { SetMessage("対応していない素材形式です。PNG / JPEG / GIF / MP4 / WMVを指定してください。", true); return; }
            // Runs on the thread pool and reads the whole file into memory before decoding.
            async Task<(BitmapSource? Static, AnimatedGif? Animated)> DecodeAsync()
            {
                // Other processes may keep writing or deleting the file while it is read.
                await using FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, true);
                // The 128 MiB limit (134,217,728 bytes) also keeps the length within the int used
                // for the buffer.
                if (source.Length > 128L * 1024 * 1024) throw new InvalidDataException("画像素材は128 MiBまでです。");
                byte[] bytes = new byte[(int)source.Length];
                await source.ReadExactlyAsync(bytes, token);
                token.ThrowIfCancellationRequested();
                if (extension == ".gif") return (null, new AnimatedGif(bytes));
                using MemoryStream stream = new(bytes, false);
                // OnLoad copies the pixels out, so disposing the stream is harmless; Freeze lets
                // the worker-created frame be used on the UI thread.
                BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // The long multiply avoids overflow; 4000×4000 is exactly 16,000,000 and passes,
                // 4001×4000 fails.
                if ((long)frame.PixelWidth * frame.PixelHeight > 16_000_000) throw new InvalidDataException("画像の画素数は1600万までです。");
                frame.Freeze();
                return (frame, null);
            }
            var decoded = await Task.Run(DecodeAsync, token);
            // A stale result is thrown away, and its GIF is disposed because nothing else will own
            // it.
            if (id != generation || disposed || token.IsCancellationRequested) { decoded.Animated?.Dispose(); return; }
            gif = decoded.Animated; FrameIndex = 0;
            image.Source = gif is null ? decoded.Static : gif.Render(0);
            message.Visibility = Visibility.Collapsed;
            // A single-frame GIF stays static without starting the timer.
            if (gif?.Count > 1) { timer.Interval = gif.Delays[0]; timer.Start(); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { if (id == generation) current = null; }
        catch (Exception exception) when (Recoverable(exception))
        {
            if (id == generation && !disposed)
            {
                ResetVisual();
                SetMessage("素材をデコード・表示できません。形式・ファイル内容を確認してください。" + exception.Message, true);
            }
        }
        finally { if (ReferenceEquals(loading, mine)) loading = null; mine.Dispose(); }
    }
    /// <summary>
    /// Exceptions from creating the decoder reach the catch blocks in ApplyAsync; the decoder's
    /// Width and Height fix the bitmap size for the whole playback.
    /// </summary>
    private void OpenVideo(string path, MediaSettings settings, Stretch stretch, long id)
    {
        image.Stretch = stretch;
        LoopingVideoDecoder mine = new(path);
        video = mine;
        // One surface at the video's size for the whole playback; the pump writes every frame into it.
        image.Source = new WriteableBitmap(mine.Width, mine.Height, 96, 96, PixelFormats.Bgr32, null);
        ObserveVideo(PumpVideoAsync(mine, path, settings, id));
    }
    /// <summary>
    /// Awaiting inside async void means any exception the task does not handle is rethrown on the
    /// synchronization context rather than left unobserved.
    /// </summary>
    private static async void ObserveVideo(Task operation) => await operation;
    private async Task PumpVideoAsync(LoopingVideoDecoder mine, string path, MediaSettings settings, long id)
    {
        bool firstFrame = true;
        try
        {
            await foreach (LoopingVideoDecoder.Frame frame in mine.ReadFramesAsync())
            {
                // A newer request or disposal ends the loop; the frame is disposed before leaving.
                if (disposed || id != generation || !ReferenceEquals(video, mine)) { frame.Dispose(); break; }
                if (firstFrame)
                {
                    VideoOpened = true;
                    firstFrame = false;
                    VideoOpenNotifications++;
                    if (!settings.VideoMuted) ObserveVideo(RestartVideoSoundAsync(path, mine, id));
                    SetMessage("再生中");
                }
                // Each new pass restarts the sound, so a looping video is not silent after the first.
                if (frame.Loop > VideoLoops && !settings.VideoMuted && !videoSoundUnavailable) ObserveVideo(RestartVideoSoundAsync(path, mine, id));
                Stopwatch writeWatch = Stopwatch.StartNew();
                // Example: position 2000 ms plus Delay 40 ms minus elapsed 2030 ms gives 10 ms.
                VideoDueMilliseconds = (frame.Position + mine.Delay - mine.PlaybackElapsed).TotalMilliseconds;
                WriteableBitmap bitmap = (WriteableBitmap)image.Source;
                try
                {
                    // A zero timeout never waits on a locked bitmap; the frame is dropped and
                    // counted instead.
                    if (!bitmap.TryLock(TimeSpan.Zero))
                    {
                        VideoBusyFrames++;
                        frame.Dispose();
                        continue;
                    }
                    try
                    {
                        // Breaking here still runs the finally block, so the bitmap is unlocked.
                        if (disposed || id != generation) break;
                        bitmap.WritePixels(new Int32Rect(0, 0, mine.Width, mine.Height), frame.Buffer, mine.BytesPerLine, 0);
                        VideoFrameUpdates++;
                    }
                    finally { bitmap.Unlock(); }
                }
                finally
                {
                    // Runs for dropped frames too, so position and loop count track the decoder.
                    // VideoLoops updates only here, after the loop check above compares against
                    // the old value: frame.Loop 1 against 0 triggers one restart.
                    VideoPosition = frame.Position; VideoLoops = frame.Loop;
                    VideoDecodeMilliseconds = writeWatch.Elapsed.TotalMilliseconds;
                    frame.Dispose();
                }
            }
        }
        catch (OperationCanceledException) when (mine.Token.IsCancellationRequested) { }
        catch (Exception exception) when (Recoverable(exception) && id == generation && ReferenceEquals(video, mine))
        {
            SetMessage("動画をデコードできません。" + exception.Message, true);
        }
    }
    /// <summary>
    /// Cancels and disposes the previous sound before opening a new one; linking to the decoder's
    /// token stops opening once the decoder is cancelled.
    /// </summary>
    private async Task RestartVideoSoundAsync(string path, LoopingVideoDecoder decoder, long id)
    {
        videoSoundStop?.Cancel();
        videoSoundStop?.Dispose();
        videoSound?.Dispose();
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(decoder.Token);
        videoSoundStop = stop;
        WpfAudioVoice mine = new();
        videoSound = mine;
        try
        {
            await mine.OpenAsync(path, stop.Token);
            // Opening can finish after a newer request or sound replaced this one; it then returns
            // without playing.
            if (disposed || id != generation || !ReferenceEquals(video, decoder) || !ReferenceEquals(videoSound, mine)) return;
            mine.Volume = 1;
            mine.Play();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) when (Recoverable(exception))
        {
            if (!disposed && id == generation && ReferenceEquals(videoSound, mine))
            {
                videoSoundUnavailable = true;
                // A missing audio track still marks sound unavailable but raises no Notice.
                if (!exception.Message.Contains("音声トラックがありません")) Notice?.Invoke("動画の音声を再生できません。" + exception.Message);
            }
        }
        finally
        {
            if (ReferenceEquals(videoSoundStop, stop)) videoSoundStop = null;
            // The new voice is disposed here only when it was replaced; otherwise the field keeps
            // it until ResetVisual or the next restart.
            if (!ReferenceEquals(videoSound, mine)) mine.Dispose();
        }
    }
    /// <summary>
    /// Works before any settings are applied by starting from defaults; for example zoom 7 becomes
    /// 5 and panX -3 becomes -2.
    /// </summary>
    public MediaSettings SetView(double zoom, double panX, double panY)
    {
        MediaSettings settings = current ?? new MediaSettings();
        current = settings with { Zoom = Math.Clamp(zoom, .1, 5), PanX = Math.Clamp(panX, -2, 2), PanY = Math.Clamp(panY, -2, 2) };
        ApplyView();
        return current;
    }
    private void ApplyView(MediaSettings? settings = null)
    {
        settings ??= current;
        if (settings is null) return;
        scale.ScaleX = scale.ScaleY = settings.Zoom;
        // Pan is in half-surface units: PanX 1 on an 800-pixel-wide surface moves the content 400
        // pixels.
        translate.X = settings.PanX * Surface.ActualWidth / 2;
        translate.Y = settings.PanY * Surface.ActualHeight / 2;
    }
    /// <summary>
    /// Stops the timer before disposing the GIF so Tick cannot render it; video is nulled before
    /// disposal so the pump's reference check fails.
    /// </summary>
    private void ResetVisual()
    {
        timer.Stop();
        gif?.Dispose(); gif = null; FrameIndex = 0; GifLoops = 0;
        image.Source = null;
        image.Visibility = Visibility.Visible;
        LoopingVideoDecoder? decoder = video; video = null; decoder?.Dispose();
        videoSoundStop?.Cancel(); videoSoundStop?.Dispose(); videoSoundStop = null;
        videoSound?.Dispose(); videoSound = null; videoSoundUnavailable = false;
        VideoOpened = false; VideoOpenNotifications = 0;
        VideoLoops = 0; VideoPosition = TimeSpan.Zero; VideoFrameUpdates = 0; VideoBusyFrames = 0;
    }
    /// <summary>
    /// Bumping generation makes in-flight loads and pumps treat themselves as stale; the Tick
    /// handler is removed before the reset.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        generation++;
        loading?.Cancel();
        timer.Tick -= Tick;
        ResetVisual();
    }
}
