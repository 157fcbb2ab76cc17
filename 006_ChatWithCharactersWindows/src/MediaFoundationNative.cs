using System.Runtime.InteropServices;

namespace ChatWithCharacters.Windows;

/// <summary>
/// The Media Foundation source-reader surface LoopingVideoDecoder and MediaFoundationGainNormalizer use.
/// A [ComImport] interface's vtable holds only the members it declares, in declaration order, so each
/// interface lists every slot of mfobjects.h / mfreadwrite.h up to the last one called; slots nobody calls
/// keep their header name with no parameters.
/// </summary>
internal static class MediaFoundationNative
{
    internal const uint COINIT_MULTITHREADED = 0;
    /// <summary>MF_VERSION: MF_SDK_VERSION 0x0002 in the high word, MF_API_VERSION 0x0070 in the low word.</summary>
    private const uint Version = 0x0002_0070;
    private static readonly object Gate = new();
    private static bool started;

    [DllImport("ole32.dll")] internal static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("ole32.dll")] internal static extern void CoUninitialize();
    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] internal static extern int MFCreateAttributes(out IMFAttributes attributes, uint initialSize);
    [DllImport("mfplat.dll")] internal static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfreadwrite.dll")]
    internal static extern int MFCreateSourceReaderFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
        IMFAttributes? attributes, out IMFSourceReader reader);

    /// <summary>Throws for a failed HRESULT; -1 keeps a stale IErrorInfo of the thread out of the message.</summary>
    internal static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr, -1);
    }
    /// <summary>
    /// MFStartup (MFSTARTUP_FULL) runs once per process and is never paired with MFShutdown, because
    /// decoders start and stop on many threads for the whole run. A failed start is retried next time.
    /// </summary>
    internal static void EnsureStarted()
    {
        lock (Gate)
        {
            if (started) return;
            Check(MFStartup(Version, 0));
            started = true;
        }
    }

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        void SetUINT64(); void SetDouble();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    /// <summary>IMFMediaType : IMFAttributes; only inherited slots are called, so slots 1-22 are redeclared.</summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        void SetUINT64(); void SetDouble();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        void GetStreamSelection();
        // BOOL is 4 bytes; a COM-interop bool would otherwise marshal as a 2-byte VARIANT_BOOL.
        [PreserveSig] int SetStreamSelection(int streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
        void GetNativeMediaType();
        [PreserveSig] int GetCurrentMediaType(int streamIndex, out IMFMediaType type);
        [PreserveSig] int SetCurrentMediaType(int streamIndex, nint reserved, IMFMediaType type);
        [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, nint position);
        [PreserveSig] int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out int streamFlags,
            out long timestamp, out IMFSample? sample);
    }

    /// <summary>IMFSample : IMFAttributes, whose 30 slots come first.</summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32(); void GetUINT64();
        void GetDouble(); void GetGUID(); void GetStringLength(); void GetString(); void GetAllocatedString();
        void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems(); void SetUINT32(); void SetUINT64(); void SetDouble(); void SetGUID(); void SetString();
        void SetBlob(); void SetUnknown(); void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
        void CopyAllItems();
        [PreserveSig] int GetSampleFlags(out int flags);
        void SetSampleFlags(); void GetSampleTime(); void SetSampleTime();
        [PreserveSig] int GetSampleDuration(out long duration);
        void SetSampleDuration();
        [PreserveSig] int GetBufferCount(out int count);
        void GetBufferByIndex();
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out nint buffer, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
    }
}

internal static class NativeMediaPath
{
    /// <summary>
    /// Media Foundation reads a plain absolute Windows path; the full form also normalises "/" and ".."
    /// segments, and gives the normalizer a stable cache key.
    /// </summary>
    internal static string Resolve(string path) => Path.GetFullPath(path);
}
