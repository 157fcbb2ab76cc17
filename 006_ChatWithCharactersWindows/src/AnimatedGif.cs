using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ChatWithCharacters.Windows;

/// <summary>
/// Decodes every GIF frame with its position, delay and disposal method, and renders frame i composited
/// over the frames before it. The constructor runs on the thread pool, so the decoder's objects stay there:
/// only plain pixel arrays are kept, and every rendered bitmap is frozen for the UI thread.
/// </summary>
public sealed class AnimatedGif : IDisposable
{
    private sealed record Frame(byte[] Pixels, int Left, int Top, int Width, int Height, int Disposal);
    private Frame[] frames;
    private byte[] canvas;
    /// <summary>The canvas as it was before a "restore to previous" frame was drawn.</summary>
    private byte[]? saved;
    private readonly int width, height;
    /// <summary>The frame the canvas currently shows, -1 before the first.</summary>
    private int shown = -1;
    public int Count => frames.Length;
    public IReadOnlyList<TimeSpan> Delays { get; }

    public AnimatedGif(byte[] gifBytes)
    {
        using var stream = new MemoryStream(gifBytes, false);
        var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        static int Query(BitmapMetadata? metadata, string query)
            => metadata is not null && metadata.ContainsQuery(query) ? Convert.ToInt32(metadata.GetQuery(query)) : 0;
        var delays = new TimeSpan[decoder.Frames.Count];
        frames = new Frame[decoder.Frames.Count];
        for (var index = 0; index < frames.Length; index++)
        {
            var source = decoder.Frames[index];
            var metadata = source.Metadata as BitmapMetadata;
            // The same 16,000,000-pixel cap as still images, checked before each frame and the canvas
            // are allocated.
            if ((long)source.PixelWidth * source.PixelHeight > 16_000_000) throw new InvalidDataException("画像の画素数は1600万までです。");
            // Frames decode at their own size; the transparent palette entry becomes alpha 0.
            var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
            new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, source.PixelWidth * 4, 0);
            frames[index] = new(pixels, Query(metadata, "/imgdesc/Left"), Query(metadata, "/imgdesc/Top"),
                source.PixelWidth, source.PixelHeight, Query(metadata, "/grctlext/Disposal"));
            // Delays are in hundredths of a second; 0 and 1 are shown as 10, as browsers do, so a
            // zero delay does not spin the timer.
            var delay = Query(metadata, "/grctlext/Delay");
            delays[index] = TimeSpan.FromMilliseconds((delay < 2 ? 10 : delay) * 10);
        }
        Delays = delays;
        // The logical screen holds every frame; a frame reaching past it widens the canvas.
        width = Math.Max(Query(decoder.Metadata, "/logscrdesc/Width"), frames.Max(frame => frame.Left + frame.Width));
        height = Math.Max(Query(decoder.Metadata, "/logscrdesc/Height"), frames.Max(frame => frame.Top + frame.Height));
        if ((long)width * height > 16_000_000) throw new InvalidDataException("画像の画素数は1600万までです。");
        canvas = new byte[width * height * 4];
    }

    /// <summary>
    /// Draws forward from the frame shown last; an earlier or the same index starts again from a
    /// transparent canvas at frame 0, so any index gives the same pixels.
    /// </summary>
    public BitmapSource Render(int frameIndex)
    {
        if (frameIndex <= shown) { Array.Clear(canvas); shown = -1; }
        while (shown < frameIndex) Draw(++shown);
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private void Draw(int index)
    {
        // The previous frame's disposal runs first: 2 clears its rectangle to transparent, 3 puts back
        // the canvas saved before it was drawn; 0 and 1 leave it in place.
        if (index > 0 && frames[index - 1] is var previous)
        {
            if (previous.Disposal == 2) Blit(previous, clear: true);
            else if (previous.Disposal == 3 && saved is not null) saved.CopyTo(canvas, 0);
        }
        if (frames[index].Disposal == 3) canvas.CopyTo(saved ??= new byte[canvas.Length], 0);
        Blit(frames[index], clear: false);
    }

    /// <summary>Copies the frame's opaque pixels onto the canvas, or clears its rectangle.</summary>
    private void Blit(Frame frame, bool clear)
    {
        // One uint per BGRA pixel, so alpha is the top byte.
        var pixels = MemoryMarshal.Cast<byte, uint>(frame.Pixels);
        var target = MemoryMarshal.Cast<byte, uint>(canvas.AsSpan());
        for (var y = 0; y < frame.Height; y++)
        for (var x = 0; x < frame.Width; x++)
        {
            var pixel = pixels[y * frame.Width + x];
            ref var at = ref target[(frame.Top + y) * width + frame.Left + x];
            if (clear) at = 0;
            else if (pixel >> 24 != 0) at = pixel;
        }
    }

    /// <summary>Drops the decoded frames and canvases; Count becomes 0.</summary>
    public void Dispose()
    {
        frames = [];
        canvas = [];
        saved = null;
    }
}
