/*
 * Measures how loud an audio file is and turns that into a playback gain, caching the result per
 * resolved path. GetGainAsync reuses a cached gain while the file's length and last write time are
 * unchanged; otherwise it runs Analyze on a thread-pool thread. It stores the new gain only if the
 * file did not change during the measurement. Analyze has a Media Foundation source reader decode
 * the first audio stream to 16-bit stereo 44.1 kHz PCM and totals the squares and the largest
 * absolute value over every sample. The gain is the smaller of an RMS-based and a peak-based gain,
 * capped at MaximumBoost.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Windows;

/// <summary>連続音声を測定し、再生する音源の音量差を吸収する再生ゲインを返す。</summary>
public sealed class MediaFoundationGainNormalizer : IAudioGainNormalizer
{
    private const int FirstAudioStream = -3;
    private const int AllStreams = -2;
    /// <summary>
    /// Used as a bit mask against the flags that ReadSample returns.
    /// </summary>
    private const int EndOfStream = 2;
    private const int BitsPerSample = 16;
    private const int Channels = 2;
    private const int SampleRate = 44_100;
    /// <summary>
    /// These two follow from the values above: 2 channels × 16 bits / 8 = 4 bytes per frame, and 4
    /// × 44,100 = 176,400 bytes per second. Changing the channel count, bit depth or rate means
    /// updating both.
    /// </summary>
    private const int BlockAlign = 4;
    private const int AverageBytesPerSecond = 176_400;
    // ラウドネス相当のRMSレベル(概ね-18 LUFS相当)と-0.4dBFSピーク上限。
    private const double TargetRms = 0.12589254117941673d;
    private const double PeakCeiling = 0.95d;
    // 極端に低い音源を過剰に持ち上げず、一時的なサンプルで過大にならない上限。
    private const double MaximumBoost = 4d;

    private static readonly Guid MediaTypeMajor = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MediaTypeAudio = new("73647561-0000-0010-8000-00aa00389b71");
    private static readonly Guid MediaTypeSubtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid AudioPcm = new("00000001-0000-0010-8000-00aa00389b71");
    private static readonly Guid AudioChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    private static readonly Guid AudioAverageBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");

    /// <summary>
    /// Static, so every instance shares it. Keys ignore case. Two concurrent calls for the same
    /// uncached file can both analyze it, and the last write wins.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);

    public async Task<double> GetGainAsync(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var fullPath = NativeMediaPath.Resolve(path);
        // FileInfo.Length throws FileNotFoundException for a missing file, so a bad path fails
        // here before any cache lookup or analysis.
        var info = new FileInfo(fullPath);
        var length = info.Length;
        var written = info.LastWriteTimeUtc.Ticks;
        if (Cache.TryGetValue(fullPath, out var cached) &&
            cached.Length == length &&
            cached.LastWriteTicks == written)
        {
            return cached.Gain;
        }

        // The token goes to Task.Run, which skips starting if already cancelled, and to Analyze,
        // which checks it once per read.
        var gain = await Task.Run(() => Analyze(fullPath, token), token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // A fresh FileInfo is needed to re-read the metadata after analysis. Throwing here keeps a
        // gain measured from a file that changed midway out of the cache.
        var current = new FileInfo(fullPath);
        if (current.Length != length || current.LastWriteTimeUtc.Ticks != written)
        {
            throw new IOException("音量測定中に音声ファイルが変更されました。");
        }

        Cache[fullPath] = new CacheEntry(length, written, gain);
        return gain;
    }

    private static double Analyze(string path, CancellationToken token)
    {
        // Any non-negative result, including S_FALSE, must be balanced by CoUninitialize.
        var init = MediaFoundationNative.CoInitializeEx(nint.Zero, MediaFoundationNative.COINIT_MULTITHREADED);
        MediaFoundationNative.Check(init);
        MediaFoundationNative.IMFSourceReader? reader = null;
        MediaFoundationNative.IMFMediaType? type = null;
        try
        {
            // Called inside the try, so CoUninitialize in the finally still runs if startup or
            // reader creation fails.
            MediaFoundationNative.EnsureStarted();
            MediaFoundationNative.Check(
                MediaFoundationNative.MFCreateSourceReaderFromURL(path, null, out reader));
            // Deselecting everything first and then selecting only the first audio stream means
            // ReadSample delivers audio samples only.
            MediaFoundationNative.Check(
                reader.SetStreamSelection(AllStreams, false));
            MediaFoundationNative.Check(reader.SetStreamSelection(FirstAudioStream, true));
            MediaFoundationNative.Check(MediaFoundationNative.MFCreateMediaType(out type));

            // SetGUID and SetUINT32 take their keys by ref, and static readonly fields cannot be
            // passed by ref outside a static constructor, so each GUID is copied into a local.
            var majorKey = MediaTypeMajor;
            var audioType = MediaTypeAudio;
            var subtypeKey = MediaTypeSubtype;
            var pcm = AudioPcm;
            var channelsKey = AudioChannels;
            var sampleRateKey = AudioSamplesPerSecond;
            var bitsKey = AudioBitsPerSample;
            var blockKey = AudioBlockAlignment;
            var bytesKey = AudioAverageBytesPerSecond;
            MediaFoundationNative.Check(type.SetGUID(ref majorKey, ref audioType));
            MediaFoundationNative.Check(type.SetGUID(ref subtypeKey, ref pcm));
            MediaFoundationNative.Check(type.SetUINT32(ref channelsKey, Channels));
            MediaFoundationNative.Check(type.SetUINT32(ref sampleRateKey, SampleRate));
            MediaFoundationNative.Check(type.SetUINT32(ref bitsKey, BitsPerSample));
            MediaFoundationNative.Check(type.SetUINT32(ref blockKey, BlockAlign));
            MediaFoundationNative.Check(type.SetUINT32(ref bytesKey, AverageBytesPerSecond));
            MediaFoundationNative.Check(
                reader.SetCurrentMediaType(FirstAudioStream, nint.Zero, type));

            double squares = 0;
            double peak = 0;
            long count = 0;
            var sawPcm = false;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var hr = reader.ReadSample(
                    FirstAudioStream,
                    0,
                    out var actualStream,
                    out var flags,
                    out _,
                    out var sample);
                // Checked by hand rather than through Check so that the exception text carries the
                // stream index and reader flags.
                if (hr < 0)
                {
                    throw new COMException(
                        $"Media Foundation ReadSample failed (stream={actualStream}, flags=0x{flags:X8}).", hr);
                }

                // A read can return no sample. The loop stops only when the end flag is set;
                // otherwise it reads again.
                if (sample is null)
                {
                    if ((flags & EndOfStream) != 0) { break; }
                    continue;
                }

                try
                {
                    var flagsResult = sample.GetSampleFlags(out var sampleFlags);
                    var bufferCountResult = sample.GetBufferCount(out var bufferCount);
                    // If both calls fail, the exception carries the GetSampleFlags result.
                    if (flagsResult < 0 || bufferCountResult < 0)
                    {
                        throw new COMException(
                            $"Media Foundation sample inspection failed " +
                            $"(stream={actualStream}, flags=0x{flags:X8}, sampleFlags=0x{flagsResult:X8}, " +
                            $"bufferCount=0x{bufferCountResult:X8}).",
                            flagsResult < 0 ? flagsResult : bufferCountResult);
                    }
                    // A sample with no buffers adds nothing, but its end flag still ends the loop.
                    if (bufferCount == 0)
                    {
                        if ((flags & EndOfStream) != 0) { break; }
                        continue;
                    }
                    MediaFoundationNative.Check(sample.ConvertToContiguousBuffer(out var buffer));
                    try
                    {
                        MediaFoundationNative.Check(buffer.Lock(out var data, out _, out var length));
                        try
                        {
                            sawPcm |= length > 0;
                            // Channels are interleaved, so both channels feed one shared RMS and
                            // peak. The offset + 1 < length condition drops a trailing odd byte
                            // instead of reading past the buffer.
                            for (var offset = 0; offset + 1 < length; offset += 2)
                            {
                                // Dividing by 32768 maps samples to [-1, 1). -32768 becomes
                                // exactly -1.0, whose absolute value 1.0 makes byPeak 0.95.
                                var sample16 = Marshal.ReadInt16(data, offset) / 32768d;
                                var absolute = Math.Abs(sample16);
                                if (absolute > peak) { peak = absolute; }
                                squares += sample16 * sample16;
                                count++;
                            }
                        }
                        finally { MediaFoundationNative.Check(buffer.Unlock()); }
                    }
                    finally { Marshal.ReleaseComObject(buffer); }
                }
                finally { Marshal.ReleaseComObject(sample); }
                // The end flag can come with a final sample, so it is tested only after that
                // sample has been added to the totals.
                if ((flags & EndOfStream) != 0) { break; }
            }

            // sawPcm alone is not enough: a buffer holding a single byte sets it while adding no
            // samples.
            if (!sawPcm || count == 0)
            {
                throw new InvalidDataException("音声サンプルを読み取れませんでした。");
            }
            var rms = Math.Sqrt(squares / count);
            // Near-silent input returns unity gain rather than dividing TargetRms by a tiny RMS.
            if (rms < 0.00001d || peak <= 0) { return 1d; }
            var byRms = TargetRms / rms;
            var byPeak = PeakCeiling / peak;
            // Example: with rms 0.05 and peak 0.5, byRms ≈ 2.52 and byPeak = 1.9, giving 1.9. With
            // rms 0.02 and peak 0.1, byRms ≈ 6.29 and byPeak = 9.5, so the cap gives 4.
            return Math.Clamp(Math.Min(Math.Min(byRms, byPeak), MaximumBoost), 0.01d, MaximumBoost);
        }
        finally
        {
            // The COM objects are released before CoUninitialize. The null checks cover a failure
            // before either object was created.
            if (type is not null) { Marshal.ReleaseComObject(type); }
            if (reader is not null) { Marshal.ReleaseComObject(reader); }
            if (init >= 0) { MediaFoundationNative.CoUninitialize(); }
        }
    }

    /// <summary>
    /// Length and LastWriteTicks are the snapshot that GetGainAsync compares against the file on
    /// each lookup.
    /// </summary>
    private sealed record CacheEntry(long Length, long LastWriteTicks, double Gain);
}
