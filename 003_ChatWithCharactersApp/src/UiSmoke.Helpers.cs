namespace ChatWithCharacters.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ChatWithCharacters.Core;
using ChatWithCharacters.Storage;

/// <summary>The helpers the diagnostic runs share.</summary>
internal static partial class UiSmoke
{
    /// <summary>Pixel counts of one icon image by alpha: 0, 255 and anything between.</summary>
    internal sealed record IconPixels(int Width, int Transparent, int Opaque, int PartialAlpha);

    public static Task RunRestartAsync(MainWindow main, PortablePaths paths) => RestartAsync(paths, main);

    /// <summary>Renders the element (a window renders its client content) to a PNG at the given DPI.</summary>
    internal static void Capture(FrameworkElement element, string path, double dpi = 96)
    {
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth * dpi / 96)),
            Math.Max(1, (int)Math.Ceiling(element.ActualHeight * dpi / 96)), dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = File.Create(path);
        encoder.Save(output);
    }

    internal static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>Lets pending layout and render work drain, then gives async handlers a moment.</summary>
    internal static async Task Settle()
    {
        await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Task.Delay(80);
    }

    /// <summary>Waits up to 20 seconds, like the other runs' waits, for the condition.</summary>
    internal static async Task Until(Func<bool> ready)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (!ready())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The UI did not reach the expected state in 20 seconds.");
            await Settle();
        }
    }

    /// <summary>Raises Click directly, so its handler's synchronous part has run when this returns.</summary>
    internal static void Click(Button button)
        => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));

    /// <summary>The first rendered button whose content is the caption.</summary>
    internal static Button Button(FrameworkElement root, string content)
        => Descendants<Button>(root).FirstOrDefault(button => button.Content?.ToString() == content)
            ?? throw new InvalidOperationException("Button not found: " + content);

    /// <summary>Every element below root in the visual tree, depth first; only what is rendered is found.</summary>
    internal static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var below in Descendants<T>(child)) yield return below;
        }
    }

    internal static IconPixels InspectIcon(BitmapSource image)
    {
        var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
        new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, image.PixelWidth * 4, 0);
        var alpha = pixels.Where((_, index) => index % 4 == 3).ToArray();
        return new(image.PixelWidth, alpha.Count(value => value == 0), alpha.Count(value => value == 255), alpha.Count(value => value is > 0 and < 255));
    }

    internal static IconPixels InspectIcon(System.Drawing.Icon icon)
        => InspectIcon(Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] private static extern nint GetClassLongPtr(nint window, int index);

    /// <summary>The icon Windows draws for the window: index 0 the small caption icon, 1 the large taskbar icon.</summary>
    internal static IconPixels InspectWindowIcon(Window window, int iconIndex)
    {
        const int GetIcon = 0x7F, ClassIcon = -14, ClassSmallIcon = -34;
        var handle = new WindowInteropHelper(window).Handle;
        var icon = SendMessage(handle, GetIcon, iconIndex, 0);
        if (icon == 0) icon = GetClassLongPtr(handle, iconIndex == 0 ? ClassSmallIcon : ClassIcon);
        Require(icon != 0, "Window has no native icon.");
        return InspectIcon(Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
    }

    /// <summary>Fixed dialog answers, so no native dialog opens during a run; every request is recorded.</summary>
    internal sealed class Decisions : IUiInteraction
    {
        /// <summary>The answer of every file dialog (open and save).</summary>
        public string FileAnswer { get; set; } = "";
        public List<(string Kind, string? InitialDirectory)> BrowseRequests { get; } = [];
        public int ColorCount { get; private set; }
        public int ConflictCount { get; private set; }
        /// <summary>Anything other than "reload" or "overwrite" keeps the draft unsaved.</summary>
        public string ConflictChoice { get; set; } = "cancel";
        public string LastConfirmLabel { get; private set; } = "";

        public bool Confirm(string message, string confirmLabel = "実行する") { LastConfirmLabel = confirmLabel; return true; }
        public string? Conflict(SettingsConflictException conflict) { ConflictCount++; return ConflictChoice; }
        public string? Name(string initial) => initial;
        public string[] OpenFiles(string kind, bool multiple = false, string? initialDirectory = null)
        {
            BrowseRequests.Add((kind, initialDirectory));
            return FileAnswer.Length == 0 ? [] : [FileAnswer];
        }
        public string? SaveFile(string name) => FileAnswer.Length == 0 ? null : FileAnswer;
        public string? Color(string current) { ColorCount++; return "#112233"; }
    }
}
