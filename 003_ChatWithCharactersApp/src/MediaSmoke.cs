/*
 * Runs a media and audio diagnostic against the live main window. It writes synthetic images, a
 * hand-built animated GIF and PCM tones, copies prepared video and audio fixtures next to them,
 * then applies modes that point at these files. It asserts on decoder, timer, bitmap, file-lock,
 * screen-pixel and playback state. Each scenario runs inside a local check that records it as
 * passed, failed or unverified, where unverified means the screen capture itself could not be
 * trusted. Checks share window and audio state and run in a fixed order, and the run writes a JSON
 * summary before throwing if anything did not pass.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

/// <summary>
/// Holds only stateless helpers and the entry point; all mutable state of a run lives in locals of
/// RunAsync and its local functions.
/// </summary>
internal static class MediaSmoke
{
    /// <summary>
    /// Assertion used by every check: a false condition becomes an InvalidOperationException
    /// carrying the reason, which the check runner records as a failure.
    /// </summary>
    private static void Require(bool value, string reason)
    {
        if (!value)
        {
            throw new InvalidOperationException(reason);
        }
    }

    /// <summary>
    /// Polls ready every 25 ms until it returns true. The condition is evaluated before the
    /// elapsed-time test, so a condition that is already true returns at once. Otherwise the wait
    /// ends with a TimeoutException once the limit passes. The default limit is 15 seconds; callers
    /// pass a smaller value where a tighter bound is part of what they test.
    /// </summary>
    private static async Task Until(Func<bool> ready, int seconds = 15)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!ready())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
            {
                throw new TimeoutException("Media condition timed out.");
            }
            await Task.Delay(25);
        }
    }

    private static string Signature(BitmapSource source)
    {
        // Hashes every pixel with SHA-256 so that two frames can be compared for change cheaply.
        // The buffer assumes four bytes per pixel, so the source must be a 32-bit format such as
        // Bgr32 or Pbgra32.
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return Convert.ToHexString(SHA256.HashData(pixels));
    }

    private static byte[] Pixel(BitmapSource source, int x, int y)
    {
        // Reads one pixel as four bytes in the source's own channel order; for Bgr32, Bgra32 and
        // Pbgra32, index 0 is blue, 1 is green and 2 is red, which is how callers test colours.
        var pixel = new byte[4];
        source.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        return pixel;
    }

    private static bool HasColor(BitmapSource source)
    {
        // A pixel counts as coloured when its brightest channel of the first three exceeds 80 and
        // exceeds the darkest by more than 40. Black, grey and white have no spread and never
        // count, and channel order does not matter because only max and min are used.
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        var colored = 0;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            var max = Math.Max(pixels[offset], Math.Max(pixels[offset + 1], pixels[offset + 2]));
            var min = Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2]));
            if (max - min > 40 && max > 80)
            {
                colored++;
            }
        }
        // True when more than a tenth of the pixels are coloured, using integer division: a 128 by
        // 32 sample has 4096 pixels, so at least 410 must pass.
        return colored > source.PixelWidth * source.PixelHeight / 10;
    }

    /// <summary>Samples the retained video bitmap down to a small fixed-size bitmap.</summary>
    private static BitmapSource RenderVideo(MediaController media)
    {
        // Picks one pixel from the centre of each cell of a 128 by 32 grid, so that hashing and
        // colour tests stay cheap for large frames. Rows are copied at four bytes per pixel, so
        // the retained bitmap must be 32-bit.
        var source = media.CurrentBitmap ?? throw new InvalidOperationException("No decoded video bitmap.");
        const int width = 128;
        const int height = 32;
        var pixels = new byte[width * height * 4];
        var row = new byte[source.PixelWidth * 4];
        for (var y = 0; y < height; y++)
        {
            // Row y samples the middle of band y of 32, at (2y+1)·H/64. For a 720-row frame, y=0
            // reads row 11 and y=31 reads row 708; the Min keeps tiny frames in range.
            var sampleY = Math.Min(source.PixelHeight - 1, ((2 * y) + 1) * source.PixelHeight / 64);
            source.CopyPixels(new Int32Rect(0, sampleY, source.PixelWidth, 1), row, row.Length, 0);
            for (var x = 0; x < width; x++)
            {
                // Columns use the same centring across 128 bands: for a 1280-pixel row, x=0 reads
                // column 5 and x=127 reads column 1275.
                var sampleX = Math.Min(source.PixelWidth - 1, ((2 * x) + 1) * source.PixelWidth / 256);
                Buffer.BlockCopy(row, sampleX * 4, pixels, ((y * width) + x) * 4, 4);
            }
        }
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
    }

    /// <summary>Verifies continuous decoding. Loops must not pause the feed, duplicate its committed frame, or reach EOF.</summary>
    private static async Task SampleVideoLoops(
        MediaController media, string outputPath, Func<BitmapSource> capture, double expectedLoopSeconds = 0.8)
    {
        // Requires exactly one decoder before sampling; the loop keeps asserting this, so a
        // decoder swapped out at end of stream shows up as a failure.
        Require(media.ActiveVideoPlayers == 1, "Video decoder did not start.");
        // Waits for the first coloured frame, so startup and JIT time stay outside the measured loops.
        await Until(() => HasColor(capture()));
        // The loop counter, bitmap instance and clock are captured only after the first coloured
        // frame. Every later sample must see this same bitmap object, proving frames are written
        // into one surface rather than a new one per loop.
        var firstLoop = media.VideoLoops;
        var originalSurface = media.CurrentBitmap;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var samples = new List<object>();
        // Distinct pixel hashes and distinct decoder positions are grouped by loop index. If a
        // loop's picture or timestamp froze, its set collapses to one or two entries.
        var hashes = new Dictionary<int, HashSet<string>>();
        var positions = new Dictionary<int, HashSet<long>>();
        // Holds the first sample time seen in each loop index; differences between consecutive
        // entries approximate loop durations.
        var starts = new Dictionary<int, double>();
        var blank = 0;
        var previousMilliseconds = 0.0;
        var maximumGapMilliseconds = 0.0;
        try
        {
            // Runs until five further loops are counted, with a 15 second overall budget checked
            // on every pass.
            while (media.VideoLoops < firstLoop + 5)
            {
                Require(watch.Elapsed.TotalSeconds < 15, "Video did not complete five loops.");
                Require(media.ActiveVideoPlayers == 1 && media.VideoOpened, "Loop removed the active decoder.");
                Require(ReferenceEquals(media.CurrentBitmap, originalSurface), "Loop replaced the display bitmap.");
                var bitmap = capture();
                var loop = media.VideoLoops;
                var colored = HasColor(bitmap);
                var signature = Signature(bitmap);
                var milliseconds = watch.Elapsed.TotalMilliseconds;
                // Tracks the largest wall-clock gap between samples, with the first gap measured
                // from the stopwatch start. It is only reported, never asserted.
                maximumGapMilliseconds = Math.Max(maximumGapMilliseconds, milliseconds - previousMilliseconds);
                previousMilliseconds = milliseconds;
                starts.TryAdd(loop, milliseconds);
                if (!colored)
                {
                    // Only the first non-coloured capture is saved as an image beside the output
                    // file; later ones are just counted.
                    if (blank == 0)
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using var output = File.Create(Path.ChangeExtension(outputPath, ".blank.png"));
                        encoder.Save(output);
                    }
                    blank++;
                }
                if (!hashes.TryGetValue(loop, out var loopHashes))
                {
                    hashes[loop] = loopHashes = [];
                }
                if (!positions.TryGetValue(loop, out var loopPositions))
                {
                    positions[loop] = loopPositions = [];
                }
                loopHashes.Add(signature);
                loopPositions.Add((long)media.VideoPosition.TotalMilliseconds);
                // Keeps a raw per-sample record for the JSON report, including the controller's
                // frame, busy, decode and due counters.
                samples.Add(new
                {
                    milliseconds,
                    loop,
                    position = media.VideoPosition.TotalMilliseconds,
                    frames = media.VideoFrameUpdates,
                    busy = media.VideoBusyFrames,
                    decodeMs = media.VideoDecodeMilliseconds,
                    dueMs = media.VideoDueMilliseconds,
                    colored,
                    signature
                });
                // A sample is taken every 16 ms plus capture time; the three-distinct-values rule
                // below relies on several samples landing in each loop.
                await Task.Delay(16);
            }
            Require(blank == 0, $"Found {blank} blank/black frames while repeating.");
            // Only the four complete loops are checked. The first index was already running when
            // sampling began, and the loop above stops as soon as the last index begins, so both
            // are partial. Each checked loop needs at least three distinct hashes and three
            // distinct positions.
            for (var loop = firstLoop + 1; loop < firstLoop + 5; loop++)
            {
                Require(hashes.TryGetValue(loop, out var loopHashes) && loopHashes.Count >= 3,
                    $"Decoded pixels stalled in loop {loop}.");
                Require(positions.TryGetValue(loop, out var loopPositions) && loopPositions.Count >= 3,
                    $"Decoded frame timestamps stalled in loop {loop}.");
                // A duration is checked only when the next loop's start was recorded, which never
                // happens for the last checked loop. With 0.8 s expected, starts at 1000 and 1850
                // ms differ by 850 ms, an error of 50 ms, and pass; a next start at 1250 ms would
                // fail.
                if (starts.TryGetValue(loop + 1, out var nextStart))
                {
                    Require(Math.Abs(nextStart - starts[loop] - expectedLoopSeconds * 1000) <= 200,
                        $"Loop {loop} duration includes a stall or lost frames.");
                }
            }
            // The open notification must have fired once in total, so looping must not have
            // reopened the decoder.
            Require(media.VideoOpenNotifications == 1, "Video decoder was reopened across EOF.");
        }
        finally
        {
            // Written in finally so the samples survive a failed assertion or timeout and can be
            // used for diagnosis.
            File.WriteAllText(outputPath, System.Text.Json.JsonSerializer.Serialize(
                new { blank, maximumGapMilliseconds, expectedLoopSeconds, samples }, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
    }

    /// <summary>
    /// A separate exception type lets the check runner record an unusable screen capture as
    /// unverified rather than as a media defect.
    /// </summary>
    private sealed class ScreenCaptureUnavailableException(string message, Exception? inner = null)
        : InvalidOperationException(message, inner);

    /// <summary>
    /// Converts capture failures of the two expected kinds into the unverified exception, keeping
    /// the original as the inner exception.
    /// </summary>
    private static BitmapSource CaptureScreen(FrameworkElement visual)
    {
        try
        {
            return OwnedWindowCapture.Capture(visual);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ExternalException)
        {
            throw new ScreenCaptureUnavailableException(
                "The owned diagnostic screen could not be captured; video visibility is unverified. " +
                exception.Message, exception);
        }
    }

    /// <summary>Calibrates synthetic payloads against a known host surface before judging video frames.</summary>
    private static async Task VerifyScreenCapture(MainWindow main, string outputPath)
    {
        // Proves that desktop capture returns real colours before video frames are judged from it.
        // A magenta square is placed over the window and checked through WPF rendering. It is then
        // read from the screen as magenta and read again after it turns lime. Getting two
        // different colours back rules out a capture that returns a stale or constant image.
        var root = (Grid)main.Content;
        var probe = new Border
        {
            Width = 40,
            Height = 40,
            Background = Brushes.Magenta,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        // Spanning every row at the highest z-index keeps the probe above all other content, in
        // the root grid's top-left corner.
        Grid.SetRowSpan(probe, root.RowDefinitions.Count);
        Panel.SetZIndex(probe, int.MaxValue);
        root.Children.Add(probe);
        try
        {
            // Gives the window time to lay out and present the probe before any capture; the same
            // pause follows the colour change.
            await Task.Delay(150);
            var wpf = new RenderTargetBitmap(40, 40, 96, 96, PixelFormats.Pbgra32);
            wpf.Render(probe);
            var expected = Pixel(wpf, 20, 20);
            // Pbgra32 bytes are blue, green, red, alpha, so magenta reads as high blue, low green
            // and high red.
            Require(expected[0] > 220 && expected[1] < 30 && expected[2] > 220,
                "The WPF capture calibration probe was not rendered.");
            var screen = CaptureScreen(probe);
            var magenta = Pixel(screen, screen.PixelWidth / 2, screen.PixelHeight / 2);
            probe.Background = Brushes.Lime;
            await Task.Delay(150);
            var limeSurface = CaptureScreen(probe);
            var lime = Pixel(limeSurface, limeSurface.PixelWidth / 2, limeSurface.PixelHeight / 2);
            // The raw calibration bytes are written before they are judged, so the file exists
            // even when calibration fails.
            File.WriteAllText(
                Path.ChangeExtension(outputPath, ".calibration.json"),
                System.Text.Json.JsonSerializer.Serialize(
                    new { wpf = Convert.ToHexString(expected), magenta = Convert.ToHexString(magenta), lime = Convert.ToHexString(lime) }));
            UiSmoke.Capture(main, Path.ChangeExtension(outputPath, ".wpf.png"), 96);
            // A failed whole-window screenshot only leaves a note; the verdict rests on the probe
            // colours below.
            try
            {
                var capture = CaptureScreen(root);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(capture));
                using var output = File.Create(outputPath);
                encoder.Save(output);
            }
            catch (ScreenCaptureUnavailableException exception)
            {
                File.WriteAllText(Path.ChangeExtension(outputPath, ".capture-note.txt"), exception.Message);
            }
            // Lime must read as low blue, high green and low red. Any mismatch raises the
            // unverified exception, so a broken capture path is reported separately from a decoder
            // fault.
            if (magenta[0] <= 220 || magenta[1] >= 30 || magenta[2] <= 220 ||
                lime[0] >= 30 || lime[1] <= 220 || lime[2] >= 30)
            {
                throw new ScreenCaptureUnavailableException(
                    $"Desktop capture calibration failed: WPF={Convert.ToHexString(expected)}, screen magenta={Convert.ToHexString(magenta)}, screen lime={Convert.ToHexString(lime)}. " +
                    "Video visibility is unverified, not a decoder failure.");
            }
        }
        finally
        {
            // Removes the probe even on failure, so it cannot cover later captures.
            root.Children.Remove(probe);
        }
    }

    /// <summary>
    /// Opens the file for read and write with no sharing and closes it at once. The open throws
    /// when another handle denies exclusive access, which is how checks detect a lock still held
    /// after media was replaced.
    /// </summary>
    private static void Released(string path)
    {
        using var exclusive = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Raises the routed Click event directly instead of simulating input. The enabled state is
    /// checked first, so a disabled button fails the check rather than having its handlers run
    /// anyway.
    /// </summary>
    private static void Click(Button button)
    {
        Require(button.IsEnabled, "Button is disabled: " + button.Name);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Creates a real PCM-16 stereo tone so synthetic normalizer fixtures exercise the actual decoders.</summary>
    private static void WritePcmTone(string path, double amplitude)
    {
        // Writes a 44-byte RIFF/WAVE header followed by interleaved samples. With 4410 stereo
        // 16-bit samples, the data chunk is 4410·2·2 = 17640 bytes and the RIFF size is 36 + 17640
        // = 17676. The byte rate is 44100·2·2 = 176400, the block align is 4, and the tone lasts
        // 0.1 s.
        using var writer = new BinaryWriter(File.Create(path));
        const int sampleRate = 44_100;
        const double frequency = 440;
        const int samples = 4_410;
        const short channels = 2;
        const short bits = 16;
        var bytes = samples * channels * bits / 8;
        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + bytes);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        // A format chunk length of 16 and a format tag of 1 mark uncompressed PCM.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write(bits);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        writer.Write(bytes);
        for (var index = 0; index < samples; index++)
        {
            // The peak is the amplitude times 32767, so 0.03 peaks near 983 and 0.2 near 6553; the
            // left and right channels get the same sample.
            var sample = (short)(Math.Sin(2 * Math.PI * frequency * index / sampleRate) * amplitude * short.MaxValue);
            writer.Write(sample);
            writer.Write(sample);
        }
    }

    internal static void Images(string folder)
    {
        // Builds a 128 by 96 Bgra32 image split into quadrants. Blue is 80 on the left and 220 on
        // the right, green is 210 on top and 130 below, red is always 240, and alpha is opaque.
        // Every quadrant has enough channel spread to pass HasColor, and the 128-pixel width is
        // what the decode checks look for.
        var pixels = new byte[128 * 96 * 4];
        for (var y = 0; y < 96; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                var offset = (y * 128 + x) * 4;
                pixels[offset] = (byte)(x < 64 ? 80 : 220);
                pixels[offset + 1] = (byte)(y < 48 ? 210 : 130);
                pixels[offset + 2] = 240;
                pixels[offset + 3] = 255;
            }
        }
        var source = BitmapSource.Create(128, 96, 96, 96, PixelFormats.Bgra32, null, pixels, 128 * 4);
        // Each encoder is new and gets exactly one frame, because an encoder saves every frame
        // added to it.
        foreach (var (name, encoder) in new (string Name, BitmapEncoder Encoder)[]
        {
            ("image.png", new PngBitmapEncoder()), ("image.jpg", new JpegBitmapEncoder())
        })
        {
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var output = File.Create(Path.Combine(folder, name));
            encoder.Save(output);
        }
        // Also writes the animated GIF plus two bad inputs for the notice check: a three-byte file
        // with an image extension, which cannot decode, and a one-byte file with an unsupported
        // extension.
        File.WriteAllBytes(Path.Combine(folder, "difference.gif"), DifferenceGif());
        File.WriteAllBytes(Path.Combine(folder, "broken.png"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(folder, "unsupported.txt"), [1]);
    }

    /// <summary>Builds four deterministic LZW frames: difference, restore background, subrectangle, restore previous.</summary>
    private static byte[] DifferenceGif()
    {
        // Builds a 4 by 4 GIF89a in memory whose four frames exercise each disposal method;
        // BinaryWriter writes little-endian integers, matching GIF byte order.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        // Writes one frame. It starts with a graphic control extension, whose disposal method sits
        // in bits 2 to 4 of the packed byte, with a delay of 20 hundredths of a second. An image
        // descriptor with no local colour table follows, then LZW minimum code size 2, the packed
        // codes as a single data sub-block, and a block terminator.
        void Frame(int left, int top, int width, int height, int color, int disposal)
        {
            writer.Write([0x21, 0xF9, 4, (byte)(disposal << 2), 20, 0, 0, 0, 0x2C]);
            writer.Write((ushort)left);
            writer.Write((ushort)top);
            writer.Write((ushort)width);
            writer.Write((ushort)height);
            writer.Write((byte)0);
            writer.Write((byte)2);
            var packed = new List<byte>();
            var bits = 0;
            var count = 0;
            // Packs 3-bit codes least-significant bit first, flushing each byte as it fills.
            void Code(int code)
            {
                bits |= code << count;
                count += 3;
                while (count >= 8) { packed.Add((byte)bits); bits >>= 8; count -= 8; }
            }
            // With minimum code size 2, the clear code is 4 and the end code is 5. Sending a clear
            // before every pixel keeps the dictionary empty, so every code stays 3 bits wide. A 4
            // by 4 frame takes 33 codes, or 99 bits, packed into 13 bytes.
            for (var index = 0; index < width * height; index++) { Code(4); Code(color); }
            Code(5);
            if (count > 0) { packed.Add((byte)bits); }
            // The length is a single byte, so a frame must fit one sub-block: 6n+3 bits must stay
            // within 2040, which limits a frame to 339 pixels.
            writer.Write((byte)packed.Count);
            writer.Write(packed.ToArray());
            writer.Write((byte)0);
        }
        writer.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
        writer.Write((ushort)4);
        writer.Write((ushort)4);
        // Four-color global palette: red, green, blue, black.
        writer.Write((byte)0b1001_0001);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write([255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0]);
        // NETSCAPE2.0: loop forever.
        writer.Write([0x21, 0xFF, 0x0B]);
        writer.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
        writer.Write([0x03, 0x01, 0, 0, 0]);
        // Frame 0 fills the canvas red and is kept. Frame 1 draws a green 2 by 2 square at (1,1)
        // and is then restored to background. Frame 2 puts a blue pixel at (0,0) and is then
        // restored to the previous image. Frame 3 adds a green pixel at (3,3).
        Frame(0, 0, 4, 4, 0, 1);
        Frame(1, 1, 2, 2, 1, 2);
        Frame(0, 0, 1, 1, 2, 3);
        Frame(3, 3, 1, 1, 1, 1);
        writer.Write((byte)0x3B);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Runs every check in a fixed order against the live window. Several checks depend on state
    /// left by the previous one; for example, the playlist check uses the BGM mode applied by the
    /// controls check.
    /// </summary>
    public static async Task RunAsync(MainWindow main, PortablePaths paths)
    {
        var folder = Path.Combine(paths.Diagnostics, "synthetic-media");
        Directory.CreateDirectory(folder);
        Images(folder);
        // The prepared video and audio fixtures come from an existing, fully qualified folder
        // named by an environment variable; without it, the run stops before any check.
        Require(Path.IsPathFullyQualified(Environment.GetEnvironmentVariable("CWC_MEDIA_TEST_FIXTURES") ?? "") &&
            Directory.Exists(Environment.GetEnvironmentVariable("CWC_MEDIA_TEST_FIXTURES")),
            "PrepareMediaFixtures.ps1 is required for the media diagnostic.");
        // File.Copy without overwrite throws when the target exists, so the synthetic folder must
        // not already hold these fixture files.
        foreach (var fileName in new[] { "video.mp4", "video.wmv", "video-hd.mp4", "video-hd.wmv", "video-black.mp4", "tone.wav", "tone.mp3", "tone.wma", "tone.m4a", "chime.wav" })
        {
            File.Copy(Path.Combine(Environment.GetEnvironmentVariable("CWC_MEDIA_TEST_FIXTURES")!, fileName), Path.Combine(folder, fileName));
        }
        var results = new List<object>();
        var failures = 0;
        var unverified = 0;
        // Runs one scenario and records its outcome instead of letting it stop the run. The
        // unverified exception counts both as a failure and as unverified, and any other exception
        // is a plain failure, which is why the summary reports defects as failures minus
        // unverified.
        async Task Check(string name, Func<Task> action)
        {
            try
            {
                await action();
                results.Add(new { name, ok = true, status = "passed" });
            }
            catch (ScreenCaptureUnavailableException exception)
            {
                failures++;
                unverified++;
                results.Add(new { name, ok = false, status = "unverified", reason = exception.ToString() });
            }
            catch (Exception exception)
            {
                failures++;
                results.Add(new { name, ok = false, status = "failed", reason = exception.ToString() });
            }
        }
        var repository = new SettingsRepository(paths);
        var snapshot = await repository.LoadAsync();
        var selectedId = main.ViewModel.SelectedMode.Id;
        // Before playback starts, the selected mode is saved with no media, BGM autoplay off and
        // the chime off, so startup loads none of the files the checks apply later.
        await using (var session = new SettingsSession(snapshot, paths))
        {
            var mode = snapshot.Data.Modes.Single(item => item.Id == selectedId);
            session.Workspace.UpdateMode(mode with
            {
                Media = new MediaSettings("", "contain", true, 1, 0, 0),
                Bgm = new BgmSettings { AutoPlay = false },
                Chime = new ChimeSettings("", false, false, 0, 0.7)
            });
            var viewModel = main.ViewModel;
            var saved = await repository.SaveAsync(session);
            viewModel.ApplySaved(saved);
        }
        await main.ViewModel.StartAsync();
        await main.PlaybackReady;
        // Reloaded after start so that baseline reflects the stored active mode. Every ApplyMode
        // call derives from this one snapshot and replaces only the active mode, so applied modes
        // never accumulate.
        snapshot = await repository.LoadAsync();
        var activeId = main.ViewModel.ActiveMode.Id;
        var baseline = snapshot.Data.Modes.Single(item => item.Id == activeId);
        async Task ApplyMode(ModeSettings mode)
        {
            // Applies the mode as if freshly saved, with mode and exit fades cut to 0.08 s. It
            // then waits for playback to settle and forces a layout pass, so sizes read afterwards
            // are current.
            main.ViewModel.ApplySaved(snapshot with
            {
                Data = snapshot.Data with
                {
                    Global = snapshot.Data.Global with { ModeFadeSeconds = .08, ExitFadeSeconds = .08 },
                    Modes = snapshot.Data.Modes.Select(item => item.Id == activeId ? mode : item).ToArray()
                }
            });
            await main.PlaybackReady;
            main.UpdateLayout();
        }
        // Points the baseline mode at one synthetic file with the given fit, zoom 1 and no pan,
        // and pins theme and layout so captures stay comparable.
        ModeSettings ModeFor(string file, string fit = "contain") => baseline with
        {
            Media = new MediaSettings(Path.Combine(folder, file), fit, true, 1, 0, 0),
            Theme = new ThemeSettings("light-blue", null, null),
            Layout = new LayoutSettings(20, 20, 1100, 700, false, .4, 170)
        };
        // Each still image must decode to the 128-pixel source width, and its file must open
        // exclusively right afterwards.
        await Check("PNG and JPEG decode and do not retain file locks", async () =>
        {
            foreach (var name in new[] { "image.png", "image.jpg" })
            {
                await ApplyMode(ModeFor(name, "contain"));
                Require(main.Media.CurrentBitmap?.PixelWidth == 128, "Image did not decode.");
                Released(Path.Combine(folder, name));
            }
            UiSmoke.Capture(main, Path.Combine(paths.Diagnostics, "media-still.png"), 96);
        });
        await Check("contain cover fill and reload button apply to actual image", async () =>
        {
            // Fit names map to WPF stretch values: contain to Uniform, cover to UniformToFill and
            // fill to Fill.
            foreach (var (fit, stretch) in new (string Fit, Stretch Stretch)[]
            {
                ("contain", Stretch.Uniform), ("cover", Stretch.UniformToFill), ("fill", Stretch.Fill)
            })
            {
                await ApplyMode(ModeFor("image.png", fit));
                Require(main.Media.CurrentBitmap is not null && main.Media.CurrentStretch == stretch, "Fit mode was not applied.");
            }
            // Reload must publish a new bitmap object; reusing the old instance would not pass the
            // reference test.
            var before = main.Media.CurrentBitmap;
            Click((Button)main.FindName("ReloadMediaButton"));
            await Until(() => main.Media.CurrentBitmap is not null && !ReferenceEquals(before, main.Media.CurrentBitmap));
        });
        await Check("media zoom pan clamp and reset apply without reloading", async () =>
        {
            await ApplyMode(ModeFor("image.png", "contain") with
            {
                Media = new MediaSettings(Path.Combine(folder, "image.png"), "cover", true, 2.25, 0.4, -0.3)
            });
            Require(main.Media.ViewSettings.Zoom == 2.25 && main.Media.ViewSettings.PanX == 0.4 && main.Media.ViewSettings.PanY == -0.3,
                "Saved view was not applied.");
            // Out-of-range requests must come back from SetView clamped to zoom 5 and pan of plus
            // or minus 2.
            var clamped = main.Media.SetView(9, 3, -3);
            Require(clamped.Zoom == 5 && clamped.PanX == 2 && clamped.PanY == -2, "View limits were not applied.");
            Click((Button)main.FindName("ResetMediaViewButton"));
            Require(main.Media.ViewSettings.Zoom == 1 && main.Media.ViewSettings.PanX == 0 && main.Media.ViewSettings.PanY == 0,
                "View reset failed.");
        });
        await Check("difference GIF composite retains previous frame pixels", () =>
        {
            // Decodes the GIF bytes without the window, rendering frames in sequence because each
            // composite builds on the previous canvas.
            using var gif = new AnimatedGif(DifferenceGif());
            Require(gif.Count == 4, "Four GIF frames expected.");
            gif.Render(0);
            var difference = gif.Render(1);
            // Bytes are blue, green, red: after frame 1 the corner stays red from frame 0, and
            // (1,1) is green from the difference frame.
            Require(Pixel(difference, 0, 0)[2] == 255 && Pixel(difference, 1, 1)[1] == 255,
                "Difference frame was not composited.");
            var restored = gif.Render(2);
            // Background disposal of the green square leaves (1,1) with no green, and frame 2's
            // blue pixel shows at (0,0).
            Require(Pixel(restored, 0, 0)[0] == 255 && Pixel(restored, 1, 1)[1] == 0,
                "Restore-background disposal did not clear prior rectangle.");
            var previous = gif.Render(3);
            // Restore-previous must undo frame 2, so (0,0) loses its blue while the new green
            // pixel at (3,3) appears.
            Require(Pixel(previous, 0, 0)[0] == 0 && Pixel(previous, 3, 3)[1] == 255,
                "Restore-previous disposal retained the temporary blue pixel.");
            return Task.CompletedTask;
        });
        await Check("GIF actually changes frames loops and releases file", async () =>
        {
            // The GIF must report four frames and one running timer and show changed pixels when
            // the frame index moves. It must also complete a loop and free its file, and replacing
            // it with a still image must stop the timer.
            await ApplyMode(ModeFor("difference.gif", "contain"));
            Require(main.Media.FrameCount == 4 && main.Media.ActiveTimers == 1, "GIF timer did not start.");
            var first = Signature(main.Media.CurrentBitmap!);
            var frame = main.Media.FrameIndex;
            await Until(() => main.Media.FrameIndex != frame);
            Require(Signature(main.Media.CurrentBitmap!) != first, "GIF pixels did not change.");
            await Until(() => main.Media.GifLoops > 0);
            Released(Path.Combine(folder, "difference.gif"));
            UiSmoke.Capture(main, Path.Combine(paths.Diagnostics, "media-gif.png"), 96);
            await ApplyMode(ModeFor("image.png", "contain"));
            Require(main.Media.ActiveTimers == 0, "Old GIF timer survived replacement.");
        });
        // Each video format goes through the same sequence: five sampled loops from the retained
        // bitmap, a view change, three fit changes, a reload, then replacement and a file release
        // check.
        foreach (var file in new[] { "video.mp4", "video.wmv", "video-hd.mp4", "video-hd.wmv" })
        {
            await Check(file + " continuous bitmap and decoded pixels across five loops (not physical screen proof)", async () =>
            {
                await ApplyMode(ModeFor(file, "contain"));
                await Until(() => main.Media.VideoOpened);
                Require(main.Media.VideoMuted && main.Media.ActiveVideoPlayers == 1, "Muted video did not start.");
                await SampleVideoLoops(main.Media, Path.Combine(paths.Diagnostics, file + "-wpf-loops.json"),
                    () => RenderVideo(main.Media), file.Contains("-hd") ? 1.0 : 0.8);
                var original = main.Media.CurrentBitmap;
                main.Media.SetView(1.5, 0.2, -0.1);
                // Zoom and pan must only change the view and must never allocate a new frame
                // bitmap.
                Require(ReferenceEquals(main.Media.CurrentBitmap, original), "View change reallocated the video bitmap.");
                foreach (var fit in new[] { "cover", "fill", "contain" })
                {
                    await ApplyMode(ModeFor(file, fit));
                    await Until(() => main.Media.VideoOpened);
                    Require(main.Media.CurrentStretch == (fit == "cover" ? Stretch.UniformToFill : fit == "fill" ? Stretch.Fill : Stretch.Uniform), "Video fit did not apply.");
                }
                var beforeReload = main.Media.CurrentBitmap;
                Click((Button)main.FindName("ReloadMediaButton"));
                await Until(() => main.Media.VideoOpened && !ReferenceEquals(main.Media.CurrentBitmap, beforeReload));
                await ApplyMode(ModeFor("image.png", "contain"));
                await Task.Delay(250);
                // After a short wait, no player may be active and no MediaElement may remain in
                // the surface's first child grid. Pending video resources must then drain before
                // the lock test.
                Require(main.Media.ActiveVideoPlayers == 0 && ((Grid)main.Media.Surface.Children[0]).Children.OfType<MediaElement>().Count() == 0,
                    "Video renderer survived replacement.");
                await Until(() => main.Media.PendingVideoResources == 0);
                Released(Path.Combine(folder, file));
            });
        }
        await Check("black frames present in source video remain black and colored frames resume", async () =>
        {
            await ApplyMode(ModeFor("video-black.mp4", "contain"));
            await Until(() => main.Media.VideoOpened);
            var seenBlack = false;
            var resumed = false;
            var observations = new List<object>();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Samples for 2.4 s, about every 10 ms. The check passes only if a non-coloured frame
            // is seen and a coloured one follows it, so the source's black frames must be shown
            // and playback must recover afterwards.
            while (watch.Elapsed.TotalSeconds < 2.4)
            {
                var colored = HasColor(main.Media.CurrentBitmap!);
                var seconds = main.Media.VideoPosition.TotalSeconds;
                observations.Add(new { seconds, loop = main.Media.VideoLoops, colored, sample = Convert.ToHexString(Pixel(main.Media.CurrentBitmap!, 64, 48)) });
                if (!colored) seenBlack = true;
                else if (seenBlack) resumed = true;
                await Task.Delay(10);
            }
            File.WriteAllText(Path.Combine(paths.Diagnostics, "video-black-observations.json"), System.Text.Json.JsonSerializer.Serialize(observations));
            Require(seenBlack && resumed, "Source black frames were lost or colored frames did not resume; see video-black-observations.json.");
            // At least two loops must have completed by the end of sampling.
            Require(main.Media.VideoLoops >= 2, "Black-frame video did not repeat.");
            await ApplyMode(ModeFor("image.png", "contain"));
            await Until(() => main.Media.PendingVideoResources == 0);
            Released(Path.Combine(folder, "video-black.mp4"));
        });
        await Check("rapid video replacement and disposal remove decoders and file locks", async () =>
        {
            await ApplyMode(ModeFor("image.png", "contain"));
            // Uses a separate controller with an identity path mapping, leaving the window's media
            // untouched. Twelve rounds alternate mp4 and wmv, each followed at once by the still
            // image.
            using var media = new MediaController(path => path);
            for (var index = 0; index < 12; index++)
            {
                await media.ApplyAsync(new MediaSettings(Path.Combine(folder, index % 2 == 0 ? "video.mp4" : "video.wmv"), "contain", true, 1, 0, 0), true, CancellationToken.None);
                await media.ApplyAsync(new MediaSettings(Path.Combine(folder, "image.png"), "contain", true, 1, 0, 0), true, CancellationToken.None);
            }
            await Task.Delay(350);
            // After the 24 applies, only the last image may be shown. A late video completion
            // would instead leave a video open, a player active or another bitmap.
            Require(media.CurrentBitmap?.PixelWidth == 128 && !media.VideoOpened && media.ActiveVideoPlayers == 0 && media.ActiveTimers == 0,
                "Old video completion overwrote the final image.");
            await media.ApplyAsync(new MediaSettings(Path.Combine(folder, "video.mp4"), "contain", true, 1, 0, 0), true, CancellationToken.None);
            // Disposing right after opening a video must still release the player and, once
            // pending resources drain, both video files.
            media.Dispose();
            await Task.Delay(250);
            Require(media.ActiveVideoPlayers == 0 && media.ActiveTimers == 0, "Video player survived disposal.");
            await Until(() => media.PendingVideoResources == 0);
            Released(Path.Combine(folder, "video.mp4"));
            Released(Path.Combine(folder, "video.wmv"));
        });
        foreach (var extension in new[] { "mp4", "wmv" })
        {
            // Unlike the bitmap checks, this one reads pixels back from the desktop, after
            // calibrating the capture so that a capture failure is reported as unverified.
            await Check(extension + " physical screen pixels across five seamless loops", async () =>
            {
                await ApplyMode(ModeFor("video." + extension, "contain"));
                await Until(() => main.Media.VideoOpened);
                Require(main.Media.VideoMuted, "Video is not muted.");
                // Waits for 100 ms of playback so a frame exists, then activates the window and
                // pauses so that it is in front for the capture.
                await Until(() => main.Media.VideoPosition > TimeSpan.FromMilliseconds(100));
                File.WriteAllText(Path.Combine(paths.Diagnostics, "media-video-" + extension + "-visual-state.txt"), main.Media.VideoVisualState);
                main.Activate();
                await Task.Delay(150);
                await VerifyScreenCapture(main, Path.Combine(paths.Diagnostics, "media-video-" + extension + "-whole-screen.png"));
                BitmapSource frame = null!;
                try
                {
                    // Until calls the condition at least once before timing out, so frame is set
                    // unless the capture itself throws, in which case that exception propagates
                    // unchanged.
                    await Until(() => { frame = CaptureScreen(main.Media.Surface); return HasColor(frame); });
                }
                catch (TimeoutException)
                {
                    // On timeout, the last captured frame is saved and a new timeout is thrown
                    // with the controller state for diagnosis.
                    if (frame is not null)
                    {
                        var failedEncoder = new PngBitmapEncoder();
                        failedEncoder.Frames.Add(BitmapFrame.Create(frame));
                        using var failed = File.Create(Path.Combine(paths.Diagnostics, "media-video-" + extension + "-failed-screen.png"));
                        failedEncoder.Save(failed);
                    }
                    throw new TimeoutException($"No colored video frame: {extension}, opened={main.Media.VideoOpened}, seconds={main.Media.VideoPosition.TotalSeconds}, loops={main.Media.VideoLoops}, visual=({main.Media.VideoVisualState}), status={main.Media.Status}");
                }
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using (var output = File.Create(Path.Combine(paths.Diagnostics,
                    "media-video-" + extension + "-screen.png")))
                {
                    encoder.Save(output);
                }
                var first = Signature(frame);
                await Task.Delay(250);
                // A second coloured capture with different pixels proves the screen shows motion
                // rather than one frozen frame.
                await Until(() => { var now = CaptureScreen(main.Media.Surface); return HasColor(now) && Signature(now) != first; });
                // Samples the loops from screen captures with the default expected loop of 0.8 s.
                await SampleVideoLoops(main.Media,
                    Path.Combine(paths.Diagnostics, "media-video-" + extension + "-screen-loops.json"),
                    () => CaptureScreen(main.Media.Surface));
                await ApplyMode(ModeFor("image.png", "contain"));
                await Task.Delay(250);
                Released(Path.Combine(folder, "video." + extension));
            });
        }
        await Check("empty missing unsupported and decode failure show separate notices", async () =>
        {
            // Empty, missing, unsupported and undecodable sources must each produce a status
            // containing its own distinct text.
            await ApplyMode(baseline with { Media = new MediaSettings("", "contain", true, 1, 0, 0) });
            Require(main.Media.Status.Contains("設定されていません"), "Empty reason missing.");
            await ApplyMode(ModeFor("missing.png", "contain"));
            Require(main.Media.Status.Contains("見つかりません"), "Missing reason missing.");
            await ApplyMode(ModeFor("unsupported.txt", "contain"));
            Require(main.Media.Status.Contains("対応していない"), "Unsupported reason missing.");
            await ApplyMode(ModeFor("broken.png", "contain"));
            Require(main.Media.Status.Contains("デコード"), "Decode reason missing.");
            main.ViewModel.Message = "";
        });
        await Check("rapid media replacement only publishes latest image", async () =>
        {
            // Both applies start before either is awaited. The later still image must win, leaving
            // no GIF frames and no running timer.
            var first = main.Media.ApplyAsync(new MediaSettings(Path.Combine(folder, "difference.gif"), "contain", true, 1, 0, 0), true, CancellationToken.None);
            var second = main.Media.ApplyAsync(new MediaSettings(Path.Combine(folder, "image.png"), "contain", true, 1, 0, 0), true, CancellationToken.None);
            await Task.WhenAll(first, second);
            Require(main.Media.FrameCount == 0 && main.Media.CurrentBitmap?.PixelWidth == 128 && main.Media.ActiveTimers == 0,
                "Stale GIF load won.");
        });
        foreach (var extension in new[] { "wav", "mp3", "wma", "m4a" })
        {
            await Check(extension + " audio decoder opens and playback clock advances (not an audibility test)", async () =>
            {
                // A voice is created per format and disposed at the end. It must open, play at low
                // volume past 100 ms, report a duration, then close and free its file after a
                // short pause.
                using var voice = new WpfAudioVoice();
                await voice.OpenAsync(Path.Combine(folder, "tone." + extension), CancellationToken.None);
                voice.Volume = .08;
                voice.Play();
                await Until(() => voice.Position > TimeSpan.FromMilliseconds(100));
                Require(voice.Duration > TimeSpan.Zero, "Audio duration missing.");
                voice.Close();
                await Task.Delay(80);
                Released(Path.Combine(folder, "tone." + extension));
            });
        }
        await Check("Media Foundation normalizer detects quiet and loud PCM and supports playback formats", async () =>
        {
            var quiet = Path.Combine(folder, "normalize-quiet.wav");
            var loud = Path.Combine(folder, "normalize-loud.wav");
            WritePcmTone(quiet, .03);
            WritePcmTone(loud, .2);
            // The quiet tone peaks about 6.7 times lower than the loud one, so its gain must
            // exceed three times the loud gain; every gain must be positive and at most 4.
            var normalizer = new MediaFoundationGainNormalizer();
            // Hashes taken before analysis are compared afterwards, proving the normalizer left
            // its inputs unchanged.
            var quietHash = SHA256.HashData(await File.ReadAllBytesAsync(quiet));
            var loudHash = SHA256.HashData(await File.ReadAllBytesAsync(loud));
            var quietGain = await normalizer.GetGainAsync(quiet, CancellationToken.None);
            var loudGain = await normalizer.GetGainAsync(loud, CancellationToken.None);
            Require(quietGain > loudGain * 3 && loudGain > 0 && quietGain <= 4, $"Unexpected gains: quiet={quietGain}, loud={loudGain}.");
            foreach (var extension in new[] { "wav", "mp3", "wma", "m4a" })
            {
                var file = Path.Combine(folder, "tone." + extension);
                var gain = await normalizer.GetGainAsync(file, CancellationToken.None);
                Require(gain > 0 && gain <= 4, "Normalization failed for " + extension);
                Released(file);
            }
            Require(SHA256.HashData(await File.ReadAllBytesAsync(quiet)).SequenceEqual(quietHash) &&
                SHA256.HashData(await File.ReadAllBytesAsync(loud)).SequenceEqual(loudHash),
                "Normalizer modified an audio source.");
            Released(quiet);
            Released(loud);
        });
        // Shared BGM mode for the audio checks: three tracks at volume 0.08 with autoplay on and
        // the chime off.
        var audioMode = ModeFor("image.png", "contain") with
        {
            Chime = new ChimeSettings("", false, false, 0, .7),
            Bgm = new BgmSettings
            {
                Playlist =
                [
                    Path.Combine(folder, "tone.wav"),
                    Path.Combine(folder, "tone.mp3"),
                    Path.Combine(folder, "tone.wma")
                ],
                Volume = .08,
                AutoPlay = true
            }
        };
        await Check("real BGM controls pause resume volume seek and next match cached queue", async () =>
        {
            await ApplyMode(audioMode);
            // Autoplay must start at once with all three tracks queued.
            Require(main.Audio.IsPlaying && main.Playback.Tracks.Count == 3, "Autoplay failed.");
            Click((Button)main.FindName("PlayPauseButton"));
            await Until(() => !main.Audio.IsPlaying);
            var paused = main.Audio.Position;
            await Task.Delay(150);
            // While paused, the clock may move by less than 90 ms over a 150 ms wait.
            Require(Math.Abs((main.Audio.Position - paused).TotalMilliseconds) < 90, "Paused clock advanced.");
            ((Slider)main.FindName("VolumeSlider")).Value = .1;
            Require(Math.Abs(main.Audio.Volume - .1) < .001, "Volume binding missing.");
            var seek = (Slider)main.FindName("SeekSlider");
            // Sets the seek slider halfway, then raises only the button-up event that commits the
            // seek; the position must reach at least 40 % of the duration.
            seek.Value = .5;
            // Routed UI event; physical mouse capture and drag remain manual/unverified.
            seek.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.PreviewMouseLeftButtonUpEvent
            });
            Require(main.Audio.Position.TotalSeconds >= main.Audio.Duration.TotalSeconds * .4, "Seek was not applied.");
            Click((Button)main.FindName("PlayPauseButton"));
            await Until(() => main.Audio.IsPlaying);
            // The next index is read before clicking, so the check proves that Next plays the
            // track that was already queued as next.
            var next = main.Audio.Queue.NextIndex;
            Click((Button)main.FindName("NextTrackButton"));
            await Until(() => !main.Audio.IsBusy && main.Audio.Queue.CurrentIndex == next);
            Require(main.Audio.IsPlaying, "Next did not play.");
            UiSmoke.Capture(main, Path.Combine(paths.Diagnostics, "media-bgm.png"), 96);
        });
        await Check("real playlist selection double click order and reorder controls", async () =>
        {
            var list = (ListBox)main.FindName("PlaylistList");
            // Double-clicking the third entry must make it current. Moving it to the top must keep
            // it current at index 0, showing that a reorder does not lose the playing track.
            list.SelectedIndex = 2;
            list.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = Control.MouseDoubleClickEvent
            });
            await Until(() => !main.Audio.IsBusy && main.Audio.Queue.CurrentIndex == 2);
            main.Playback.Move(2, 0);
            Require(main.Audio.Queue.CurrentIndex == 0 && main.Playback.Tracks[0].Name == "tone.wma", "Reorder lost current track.");
            ((ComboBox)main.FindName("PlayOrderChoice")).SelectedValue = "repeat-one";
            Require(main.Playback.NextTrack == main.Playback.CurrentTrack, "Order binding missing.");
            // Stop must leave nothing loaded once the audio side is no longer busy.
            Click((Button)main.FindName("StopTrackButton"));
            await Until(() => !main.Audio.IsBusy && !main.Audio.IsLoaded);
        });
        await Check("natural track end advances actual cached next without mode fade", async () =>
        {
            // With repeat-all, seeking to 95 % lets the track end on its own. Within 10 s, the
            // queue must reach the index that was next before the seek and keep playing.
            await ApplyMode(audioMode with
            {
                Bgm = audioMode.Bgm with { PlayOrder = "repeat-all" }
            });
            var next = main.Audio.Queue.NextIndex;
            main.Audio.Seek(.95);
            await Until(() => main.Audio.Queue.CurrentIndex == next && !main.Audio.IsBusy, 10);
            Require(main.Audio.IsPlaying, "End did not continue playlist.");
        });
        await Check("real two-player crossfade overlaps and then releases old BGM", async () =>
        {
            // Starts a 0.5 s transition to a copy of the mode with a fresh Id. During it, two BGM
            // voices must be open with gains above 0 and no higher than 0.101. Once the transition
            // completes, only one voice may remain, still playing.
            var transition = main.Audio.ApplyModeAsync(audioMode with
            {
                Id = Guid.NewGuid(),
                Bgm = audioMode.Bgm with { Volume = .08 }
            }, .5, false, CancellationToken.None);
            await Until(() => main.Audio.OpenBgmVoices == 2);
            await Task.Delay(100);
            Require(main.Audio.BgmVolumes.All(value => value is >= 0 and <= .101)
                && main.Audio.BgmVolumes.All(value => value > 0), "Fade did not use two bounded changing gains.");
            await transition;
            Require(main.Audio.OpenBgmVoices == 1 && main.Audio.IsPlaying, "Old BGM was not closed after fade.");
        });
        await Check("real delayed chime advances and ends independently of BGM", async () =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The 0.1 s fade plus the 0.2 s chime delay total 0.3 s, so the chime must not load
            // before 0.25 s, which leaves 50 ms of timer slack. It must then advance, end by
            // itself and leave BGM playing.
            var transition = main.Audio.ApplyModeAsync(audioMode with
            {
                Id = Guid.NewGuid(),
                Chime = new ChimeSettings(Path.Combine(folder, "chime.wav"), true, true, .2, .08)
            }, .1, true, CancellationToken.None);
            await Until(() => main.Audio.ChimeLoaded);
            Require(stopwatch.Elapsed.TotalSeconds >= .25, "Chime started before fade and initial delay.");
            await Until(() => main.Audio.ChimePosition > TimeSpan.FromMilliseconds(30));
            await transition;
            await Until(() => !main.Audio.ChimeLoaded);
            Require(main.Audio.IsPlaying, "Chime end stopped BGM.");
            Released(Path.Combine(folder, "chime.wav"));
        });
        await Check("chime switch and rapid audio mode replacement leave only latest queue", async () =>
        {
            // The first transition is overtaken 50 ms later by one with a single-track playlist;
            // after both finish, only that one track may be queued.
            var first = main.Audio.ApplyModeAsync(audioMode with
            {
                Chime = new ChimeSettings(Path.Combine(folder, "chime.wav"), true, true, .2, .08)
            }, .5, false, CancellationToken.None);
            await Task.Delay(50);
            var second = main.Audio.ApplyModeAsync(audioMode with
            {
                Bgm = audioMode.Bgm with { Playlist = [Path.Combine(folder, "tone.m4a")] }
            }, .05, false, CancellationToken.None);
            await Task.WhenAll(first, second);
            Require(main.Audio.Queue.Tracks.Count == 1 && main.Audio.IsPlaying && !main.Audio.IsBusy,
                "Older transition retained state.");
        });
        await Check("BGM minimum area and large font keep the controls reachable beside playlist", async () =>
        {
            // A 680 by 420 layout with a 1.5 text scale forces both halves of the BGM area to
            // overflow.
            var layoutMode = audioMode with
            {
                Text = new TextSettings("Yu Gothic UI", 1.5, "SemiBold"),
                Layout = new LayoutSettings(20, 20, 680, 420, false, .35, 88)
            };
            await ApplyMode(layoutMode);
            var left = (ScrollViewer)main.FindName("BgmLeftScroll");
            var right = (ScrollViewer)main.FindName("BgmRightScroll");
            // Two distinct scroll viewers with automatic vertical bars are required, so that each
            // half scrolls on its own.
            Require(left.VerticalScrollBarVisibility == ScrollBarVisibility.Auto &&
                right.VerticalScrollBarVisibility == ScrollBarVisibility.Auto &&
                !ReferenceEquals(left, right), "BGM halves do not scroll independently.");
            UiSmoke.Capture(main, Path.Combine(paths.Diagnostics, "media-minimum-font150.png"), 96);
            var list = (ListBox)main.FindName("PlaylistList");
            var seek = (Slider)main.FindName("SeekSlider");
            var up = (Button)main.FindName("TrackUpButton");
            Require(list.ActualHeight >= 48 && seek.ActualHeight > 0 &&
                left.ScrollableHeight > 0 && right.ScrollableHeight > 0,
                "Minimum BGM area does not provide access to overflowing controls and tracks.");

            // Records the reorder button's position in window coordinates; scrolling the playlist
            // must move it by less than 1 pixel.
            var fixedY = up.TranslatePoint(new Point(), main).Y;
            left.ScrollToBottom();
            main.UpdateLayout();
            Require(left.VerticalOffset > 0 && right.VerticalOffset == 0,
                "Left BGM scroll changed the right half.");
            var combo = (ComboBox)main.FindName("PlayOrderChoice");
            var comboTop = combo.TranslatePoint(new Point(), left).Y;
            // After the left half scrolls to its end, the order choice must lie inside the
            // viewport, with 2 pixels of slack for rounding.
            Require(comboTop >= 0 && comboTop + combo.ActualHeight <= left.ViewportHeight + 2,
                "Playback controls cannot be reached after scrolling.");

            right.ScrollToBottom();
            main.UpdateLayout();
            Require(right.VerticalOffset > 0 &&
                Math.Abs(up.TranslatePoint(new Point(), main).Y - fixedY) < 1,
                "Playlist scrolling moved the fixed reorder buttons.");
            UiSmoke.Capture(main, Path.Combine(paths.Diagnostics, "media-minimum-scrolled.png"), 96);
        });
        await Check("exit fade closes all voices and replacement releases files", async () =>
        {
            // The exit fade must close every BGM voice and the chime. After a short pause every
            // audio file must be free, and clearing the media must leave no timer or video player.
            await main.Audio.FadeOutAsync(.1, CancellationToken.None);
            Require(main.Audio.OpenBgmVoices == 0 && !main.Audio.ChimeLoaded && !main.Audio.IsPlaying && !main.Audio.IsBusy,
                "Exit did not close all audio.");
            await Task.Delay(150);
            foreach (var name in new[] { "tone.wav", "tone.mp3", "tone.wma", "tone.m4a", "chime.wav" })
            {
                Released(Path.Combine(folder, name));
            }
            await main.Media.ApplyAsync(new MediaSettings("", "contain", true, 1, 0, 0), false, CancellationToken.None);
            await Until(() => main.Media.PendingVideoResources == 0);
            Require(main.Media.ActiveTimers == 0 && main.Media.ActiveVideoPlayers == 0, "Timer or video player survived exit preparation.");
        });
        // The summary holds the totals, the per-check results and the known limits of what this
        // run verifies.
        var summary = new {
            total = results.Count,
            failed = failures,
            unverified,
            defects = failures - unverified,
            results,
            supportedOS = RuntimeDiagnostics.OperatingSystem,
            synthetic = folder,
            cleanInstallVerified = false,
            notTested = new[]
            {
                "Audio open/duration/clock checks are not proof of physical speaker output",
                "Mouse routed events injected; physical drag not tested",
                "Windows 11 and real OS DPI changes not tested",
                "External browser and clipboard remain Stage 6"
            } };
        File.WriteAllText(Path.Combine(paths.Diagnostics, "media-tests.json"), System.Text.Json.JsonSerializer.Serialize(summary, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Thrown only after the summary is written, so the JSON is available when the run fails.
        Require(failures == 0, "Media diagnostics failed; see media-tests.json.");
    }
}
