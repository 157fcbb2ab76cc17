using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ChatWithCharacters.App;

/// <summary>The Windows colour dialog (ChooseColor) for #RRGGBB text.</summary>
public static class NativeColorPicker
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ChooseColorData
    {
        public int Size; public nint Owner, Instance; public int Result; public nint CustomColors;
        public int Flags; public nint CustomData, Hook, TemplateName;
    }
    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")] private static extern bool ChooseColor(ref ChooseColorData data);
    private const int InitialColor = 0x1, FullOpen = 0x2;
    /// <summary>The dialog's 16 custom colours, kept for the whole session like other Windows programs do.</summary>
    private static readonly int[] CustomColors = new int[16];

    /// <summary>Returns the chosen colour as #RRGGBB, or null when the dialog is cancelled.</summary>
    public static string? Pick(Window owner, string currentHex)
    {
        var pinned = GCHandle.Alloc(CustomColors, GCHandleType.Pinned);
        try
        {
            var data = new ChooseColorData
            {
                Size = Marshal.SizeOf<ChooseColorData>(), Owner = new WindowInteropHelper(owner).Handle,
                Result = Swap(ParseRgb(currentHex)), CustomColors = pinned.AddrOfPinnedObject(), Flags = InitialColor | FullOpen
            };
            return ChooseColor(ref data) ? "#" + Swap(data.Result).ToString("X6", CultureInfo.InvariantCulture) : null;
        }
        finally { pinned.Free(); }
    }

    /// <summary>"#123456" or "123456" gives 0x123456; unfinished, non-hex or too large text gives 0 (black).</summary>
    public static int ParseRgb(string text)
        => int.TryParse(text.Trim().TrimStart('#'), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            && value is >= 0 and <= 0xFFFFFF ? value : 0;

    /// <summary>COLORREF holds 0x00BBGGRR, so red and blue trade places both ways.</summary>
    private static int Swap(int rgb) => (rgb & 0xFF) << 16 | rgb & 0xFF00 | rgb >> 16 & 0xFF;
}
