/*
 * Decodes the first video stream of a file into 32-bit pixel frames on a dedicated worker thread
 * and replays the file endlessly. The constructor starts Decode and blocks until the output size
 * is known or opening fails. Decode reads samples through the native source reader and copies each
 * one into a pooled array owned by a Frame. It pushes frames into a two-slot channel and seeks
 * back to zero at each end of stream. ReadFramesAsync paces frames by their Due times against a
 * stopwatch. Static counters track running workers and undisposed frames across all instances.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace ChatWithCharacters.Windows;

internal sealed class LoopingVideoDecoder : IDisposable
{
    /// <summary>
    /// Shared by every instance: incremented when a worker starts or a Frame is built, and
    /// decremented when the worker exits or a Frame is disposed, so non-zero values show leaked
    /// workers or pixel buffers.
    /// </summary>
    private static int activeWorkers, liveFrames;
    internal static int ActiveWorkers => Volatile.Read(ref activeWorkers);
    internal static int LiveFrames => Volatile.Read(ref liveFrames);
    private const int FirstVideo = unchecked((int)0xFFFFFFFC);
    private const int AllStreams = unchecked((int)0xFFFFFFFE);
    private const int EndOfStream = 0x00000002;
    private const int CurrentTypeChanged = 0x00000020;
    private static readonly Guid MajorKey = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid VideoType = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid SubtypeKey = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid ProcessingKey = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    private static readonly Guid SizeKey = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid StrideKey = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    /// <summary>
    /// Capacity 2 in Wait mode means the worker blocks in WriteAsync once two frames are queued,
    /// which bounds how many pooled buffers are alive.
    /// </summary>
    private readonly Channel<Frame> frames = Channel.CreateBounded<Frame>(new BoundedChannelOptions(2)
    {
        SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait
    });
    private readonly CancellationTokenSource stop = new();
    private readonly TaskCompletionSource opened = new();
    private readonly System.Diagnostics.Stopwatch playback = new();
    internal ChannelReader<Frame> Frames => frames.Reader;
    /// <summary>Kept as a token, which stays readable after ReleaseCancellation disposes its source.</summary>
    internal CancellationToken Token { get; }
    internal Task Completion { get; }
    /// <summary>Size of the frames being read; the constructor returns once the reader reports it.</summary>
    internal int Width { get; private set; }
    internal int Height { get; private set; }
    /// <summary>Frames are copied top-down with no padding, four bytes per pixel.</summary>
    internal int BytesPerLine => Width * 4;
    /// <summary>The playback clock, started when the first frame is handed out.</summary>
    internal TimeSpan PlaybackElapsed => playback.Elapsed;
    /// <summary>Length of the passes before the current frame's, so Position + Delay is its Due time.</summary>
    internal TimeSpan Delay { get; private set; }
    /// <summary>
    /// Waits on the calling thread until the worker has opened the file and read the output size,
    /// so the caller can create its surface; an open failure is thrown here.
    /// </summary>
    internal LoopingVideoDecoder(string path)
    {
        Token = stop.Token;
        Completion = Task.Factory.StartNew(() => Decode(path), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // Blocks until Decode calls SetResult after reading the format; if opening throws,
        // TrySetException makes that exception surface here.
        opened.Task.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Signals the worker; the token source is disposed by ReleaseCancellation once the worker has
    /// ended and no longer uses it.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        // The source is disposed only after the worker ends, because Decode still reads stop.Token
        // until it returns.
        Completion.ContinueWith(_ => ReleaseCancellation(), TaskScheduler.Default);
    }
    /// <summary>
    /// Hands out each frame at its Due time on the playback clock. A frame held while waiting is
    /// disposed when the wait is cancelled.
    /// </summary>
    internal async IAsyncEnumerable<Frame> ReadFramesAsync()
    {
        await foreach (var frame in frames.Reader.ReadAllAsync(Token))
        {
            if (!playback.IsRunning) playback.Start();
            // Due counts ticks from the start of the first pass. For example, with a 10 s file, a
            // frame 2 s into the second pass has Due 12 s, so it waits until the clock reads 12 s;
            // late frames are yielded at once.
            var wait = TimeSpan.FromTicks(frame.Due) - playback.Elapsed;
            try { if (wait > TimeSpan.Zero) await Task.Delay(wait, Token); }
            catch { frame.Dispose(); throw; }
            (Width, Height, Delay) = (frame.Width, frame.Height, TimeSpan.FromTicks(frame.Due) - frame.Position);
            yield return frame;
        }
    }
    internal void ReleaseCancellation() => stop.Dispose();
    private void Decode(string path)
    {
        Interlocked.Increment(ref activeWorkers);
        MediaFoundationNative.IMFSourceReader? reader = null;
        MediaFoundationNative.IMFAttributes? attributes = null;
        MediaFoundationNative.IMFMediaType? type = null;
        // The worker thread joins the multithreaded apartment; the HRESULT is checked inside the
        // try so the finally still runs, and it calls CoUninitialize only when this call
        // succeeded.
        var com = MediaFoundationNative.CoInitializeEx(nint.Zero, MediaFoundationNative.COINIT_MULTITHREADED);
        try
        {
            MediaFoundationNative.Check(com);
            MediaFoundationNative.EnsureStarted();
            stop.Token.ThrowIfCancellationRequested();
            MediaFoundationNative.Check(MediaFoundationNative.MFCreateAttributes(out attributes, 1));
            var processingKey = ProcessingKey;
            MediaFoundationNative.Check(attributes.SetUINT32(ref processingKey, 1));
            MediaFoundationNative.Check(MediaFoundationNative.MFCreateSourceReaderFromURL(NativeMediaPath.Resolve(path),
                attributes, out reader));
            // Deselects every stream, then selects only the first video stream, so ReadSample
            // never blocks on audio.
            MediaFoundationNative.Check(reader.SetStreamSelection(AllStreams, false));
            MediaFoundationNative.Check(reader.SetStreamSelection(FirstVideo, true));
            MediaFoundationNative.Check(MediaFoundationNative.MFCreateMediaType(out type));
            var majorKey = MajorKey; var videoType = VideoType; var subtypeKey = SubtypeKey; var subtype = Rgb32;
            MediaFoundationNative.Check(type.SetGUID(ref majorKey, ref videoType));
            MediaFoundationNative.Check(type.SetGUID(ref subtypeKey, ref subtype));
            MediaFoundationNative.Check(reader.SetCurrentMediaType(FirstVideo, nint.Zero, type));
            var format = Format(reader);
            (Width, Height) = (format.Width, format.Height);
            // Unblocks the constructor; errors after this point reach the consumer only through
            // the channel.
            opened.SetResult();
            var loop = 0;
            long loopDuration = 0, earlierPasses = 0;
            long? first = null;
            var sampleSeen = false;
            while (true)
            {
                stop.Token.ThrowIfCancellationRequested();
                var readWatch = System.Diagnostics.Stopwatch.StartNew();
                var result = reader.ReadSample(FirstVideo, 0, out _, out var flags, out var position, out var sample);
                try
                {
                    MediaFoundationNative.Check(result);
                    if ((flags & CurrentTypeChanged) != 0) format = Format(reader);
                    if (sample is not null)
                    {
                        MediaFoundationNative.Check(sample.GetBufferCount(out var count));
                        if (count > 0)
                        {
                            // A missing or non-positive duration is replaced by a fixed 333_333
                            // ticks, so every sample still extends the pass length.
                            var duration = sample.GetSampleDuration(out var rawDuration) >= 0 && rawDuration > 0
                                ? rawDuration : 333_333;
                            first ??= position;
                            // Positions are rebased to the first sample of the current pass and
                            // clamped at zero.
                            var raw = Math.Max(0, position - first.Value);
                            // The pass length is the latest sample end seen, for example 9.9 s +
                            // 0.1 s = 10 s; checked arithmetic throws rather than wrapping.
                            loopDuration = Math.Max(loopDuration, checked(raw + duration));
                            sampleSeen = true;
                            var frame = Copy(sample, format, raw, checked(earlierPasses + raw), loop,
                                readWatch);
                            // The worker blocks synchronously while the channel is full; if
                            // cancelled or failed, the frame never reached the channel, so it is
                            // disposed here.
                            try { frames.Writer.WriteAsync(frame, stop.Token).AsTask().GetAwaiter().GetResult(); }
                            catch { frame.Dispose(); throw; }
                        }
                    }
                }
                finally { if (sample is not null) Marshal.ReleaseComObject(sample); }
                if ((flags & EndOfStream) != 0)
                {
                    // A pass with no usable samples would loop forever without output, so it ends
                    // decoding with an error instead.
                    if (!sampleSeen || loopDuration <= 0)
                        throw new InvalidDataException("動画のフレームを読み取れませんでした。");
                    // The finished pass length is added to earlierPasses, so Due keeps rising
                    // across loops while per-pass state is reset.
                    earlierPasses = checked(earlierPasses + loopDuration);
                    loop = checked(loop + 1);
                    loopDuration = 0;
                    first = null;
                    sampleSeen = false;
                    var startPosition = Marshal.AllocCoTaskMem(24);
                    try
                    {
                        // Every byte is zeroed, so the seek value is 0 and the reader rewinds to
                        // the start.
                        for (var i = 0; i < 24; i++) Marshal.WriteByte(startPosition, i, 0);
                        Marshal.WriteInt16(startPosition, 20); // PROPVARIANT VT_I8
                        var timeFormat = Guid.Empty;
                        MediaFoundationNative.Check(reader.SetCurrentPosition(ref timeFormat, startPosition));
                    }
                    finally { Marshal.FreeCoTaskMem(startPosition); }
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // A cancellation requested through Dispose ends the stream normally, so ReadAllAsync
            // just finishes.
            frames.Writer.TryComplete();
        }
        catch (Exception exception)
        {
            // Fails the constructor if it is still waiting, and otherwise faults the channel so
            // the reader's ReadAllAsync throws this exception.
            opened.TrySetException(exception);
            frames.Writer.TryComplete(exception);
        }
        finally
        {
            try
            {
                if (type is not null) Marshal.ReleaseComObject(type);
                if (attributes is not null) Marshal.ReleaseComObject(attributes);
                if (reader is not null) Marshal.ReleaseComObject(reader);
                // Only after a successful CoInitializeEx, including a non-negative result such as
                // S_FALSE.
                if (com >= 0) MediaFoundationNative.CoUninitialize();
            }
            finally
            {
                frames.Writer.TryComplete();
                // Frames the reader never took go back to the pool; this worker was their only writer.
                while (frames.Reader.TryRead(out var left)) left.Dispose();
                Interlocked.Decrement(ref activeWorkers);
            }
        }
    }

    private static (int Width, int Height, int Stride) Format(MediaFoundationNative.IMFSourceReader reader)
    {
        MediaFoundationNative.Check(reader.GetCurrentMediaType(FirstVideo, out var output));
        try
        {
            var sizeKey = SizeKey;
            MediaFoundationNative.Check(output.GetUINT64(ref sizeKey, out var packed));
            // The size attribute packs width in the high 32 bits and height in the low 32, for
            // example 1920 << 32 | 1080.
            var width = checked((int)((ulong)packed >> 32));
            var height = checked((int)((ulong)packed & uint.MaxValue));
            if (width <= 0 || height <= 0 || (long)width * height > 16_000_000)
                throw new InvalidDataException("動画の画素数は1600万までです。");
            var strideKey = StrideKey;
            // When the stride attribute cannot be read, packed top-down rows of width × 4 bytes
            // are assumed.
            var stride = output.GetUINT32(ref strideKey, out var rawStride) >= 0 ? rawStride : checked(width * 4);
            // int.MinValue is rejected because Math.Abs would overflow on it; a negative stride
            // marks bottom-up rows.
            if (stride == int.MinValue || Math.Abs(stride) < width * 4)
                throw new InvalidDataException("動画の行サイズが不正です。");
            return (width, height, stride);
        }
        finally { Marshal.ReleaseComObject(output); }
    }

    private static Frame Copy(MediaFoundationNative.IMFSample sample, (int Width, int Height, int Stride) format,
        long position, long due, int loop, System.Diagnostics.Stopwatch readWatch)
    {
        MediaFoundationNative.Check(sample.ConvertToContiguousBuffer(out var buffer));
        try
        {
            MediaFoundationNative.Check(buffer.Lock(out var source, out _, out var currentLength));
            try
            {
                var row = checked(format.Width * 4);
                var absoluteStride = Math.Abs(format.Stride);
                // The last row must fit: for a 1080-row frame with stride 7680, 7680 × 1079 + 7680
                // bytes are needed.
                if ((long)absoluteStride * (format.Height - 1) + row > currentLength)
                    throw new InvalidDataException("動画フレームのバッファが不足しています。");
                // The pooled array may be larger than needed; readers must use Width and Height,
                // not Buffer.Length.
                var pixels = ArrayPool<byte>.Shared.Rent(checked(row * format.Height));
                try
                {
                    // A stride equal to the row size means packed top-down data, which is copied
                    // in one block; otherwise rows are copied one by one.
                    if (format.Stride == row) Marshal.Copy(source, pixels, 0, checked(row * format.Height));
                    else
                    {
                        for (var y = 0; y < format.Height; y++)
                        {
                            // With a negative stride the rows are taken from the bottom, so the
                            // output is always top-down.
                            var sourceRow = format.Stride < 0 ? format.Height - y - 1 : y;
                            Marshal.Copy(nint.Add(source, checked(sourceRow * absoluteStride)),
                                pixels, y * row, row);
                        }
                    }
                    // Until the Frame exists, the catch returns the rented array; afterwards
                    // Frame.Dispose owns that return. The elapsed time covers both the read and
                    // the copy.
                    return new(pixels, format.Width, format.Height, position, due, loop,
                        readWatch.Elapsed.TotalMilliseconds);
                }
                catch { ArrayPool<byte>.Shared.Return(pixels); throw; }
            }
            finally { MediaFoundationNative.Check(buffer.Unlock()); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }
    internal sealed class Frame : IDisposable
    {
        /// <summary>
        /// The field initializer runs Register on every construction, so liveFrames is counted
        /// before the constructor body.
        /// </summary>
        private int disposed = Register();
        private static int Register() { Interlocked.Increment(ref liveFrames); return 0; }
        public Frame(byte[] pixels, int width, int height, long position, long due, int loop,
            double decodeMilliseconds)
        {
            Buffer = pixels; Width = width; Height = height; Position = TimeSpan.FromTicks(position); Due = due;
            Loop = loop; DecodeMilliseconds = decodeMilliseconds;
        }
        internal byte[] Buffer { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal TimeSpan Position { get; }
        internal long Due { get; }
        internal int Loop { get; }
        internal double DecodeMilliseconds { get; }
        public void Dispose()
        {
            // The exchange lets only the first Dispose return the buffer and decrement the
            // counter; later calls do nothing.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            ArrayPool<byte>.Shared.Return(Buffer);
            Interlocked.Decrement(ref liveFrames);
        }
    }
}
