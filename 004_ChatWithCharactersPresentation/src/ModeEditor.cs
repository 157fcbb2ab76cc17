/*
 * Holds one mode as an editable draft: text and flag fields are read from a ModeSettings, and
 * ToMode turns them back into one by copying the original record, so fields with no editor keep
 * their stored values. Most setters store the value, raise PropertyChanged and call Edit, which
 * tries ToMode and raises Edited only when the draft converts. The theme is held as a built-in id,
 * a preset reference or an inline palette, and the resolved colours are kept in the preview.
 * Playlist operations rebuild PlaylistItems under a bulk flag, so each operation raises Edited
 * once rather than once per item.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ChatWithCharacters.Core;
using ChatWithCharacters.Storage;

namespace ChatWithCharacters.Presentation;

/// <summary>
/// The editable draft of one mode. Numbers stay text while typed, so unfinished input such as "1." is
/// kept; Edited is raised only when the draft converts to a mode.
/// </summary>
public sealed class ModeEditor : ObservableObject
{
    /// <summary>
    /// Theme raises all of these after any palette change, so every colour field, the theme id and
    /// the preview binding refresh together.
    /// </summary>
    private static readonly string[] PaletteNames = [nameof(ThemeId), nameof(ColorBackground), nameof(ColorPanel), nameof(ColorText), nameof(ColorSecondaryText), nameof(ColorAccent), nameof(ColorButton), nameof(ColorButtonText), nameof(PreviewPalette)];
    /// <summary>
    /// SetLayout raises these together because Fill writes the backing fields directly, without
    /// notifications.
    /// </summary>
    private static readonly string[] LayoutNames = [nameof(X), nameof(Y), nameof(Width), nameof(Height), nameof(ImageWidthRatio), nameof(BgmHeight)];
    /// <summary>
    /// ToMode builds on this record, HasChanges compares against it, and Id is read from it.
    /// </summary>
    private readonly ModeSettings original;
    private readonly ThemePresets themes;
    private readonly PortablePaths paths;
    /// <summary>
    /// Numbers are kept as the typed text and parsed only when ToMode or ReadLayout runs, so
    /// half-typed input is never rejected while it is being entered.
    /// </summary>
    private string name, description, prompt, font, scale, weight, mediaPath, mediaZoom, mediaPanX, mediaPanY, chimePath, chimeDelay, chimeVolume, bgmVolume, browserKind, browserPath, startUrl, themeId;
    /// <summary>
    /// The constructor overwrites these through Fill; maximized has no text field and is carried
    /// from the last Fill into ReadLayout unchanged.
    /// </summary>
    private string x = "", y = "", width = "", height = "", ratio = "", bgmHeight = "";
    /// <summary>
    /// While bulk is true, the PlaylistItems CollectionChanged handler does nothing, so a rebuild
    /// does not raise one Edited per Clear and Add.
    /// </summary>
    private bool autoPlay, maximized, bulk;
    /// <summary>
    /// -1 means no track is selected; remove and move ignore any index outside the current items.
    /// </summary>
    private int selectedPlaylistIndex = -1;
    // A preset is referenced by id with no inline palette; a custom palette is inline; neither means the built-in id.
    private ColorPalette? custom;
    /// <summary>
    /// Set only by ApplyPreset and cleared by Custom and ThemeId, so it is never stored together
    /// with an inline palette.
    /// </summary>
    private Guid? presetId;
    /// <summary>
    /// The colour getters read from this, and each colour setter copies it with one field changed,
    /// so editing any colour of a preset or built-in theme turns it into an inline palette.
    /// </summary>
    private ColorPalette preview;

    public ModeEditor(ModeSettings mode, ThemePresets themes, PortablePaths paths)
    {
        original = mode; this.themes = themes; this.paths = paths;
        name = mode.Name; description = mode.Description; prompt = mode.Prompt.Text;
        font = mode.Text.Font; scale = Text(mode.Text.Scale); weight = mode.Text.Weight;
        mediaPath = mode.Media.Path; mediaZoom = Text(mode.Media.Zoom); mediaPanX = Text(mode.Media.PanX); mediaPanY = Text(mode.Media.PanY);
        chimePath = mode.Chime.Path; chimeDelay = Text(mode.Chime.DelaySeconds); chimeVolume = Text(mode.Chime.Volume);
        bgmVolume = Text(mode.Bgm.Volume); autoPlay = mode.Bgm.AutoPlay;
        browserKind = mode.Browser.Kind; browserPath = mode.Browser.ExecutablePath; startUrl = mode.Browser.StartUrl;
        themeId = mode.Theme.BuiltInId; custom = mode.Theme.Palette; presetId = mode.Theme.PresetId;
        // The preview starts from the stored theme as ThemeCatalog resolves it, whichever of the
        // three forms the theme uses.
        preview = ThemeCatalog.Resolve(mode.Theme, themes);
        Fill(mode.Layout);
        // The playlist is loaded before the CollectionChanged handler is attached, so the initial
        // fill raises no Edited.
        Load(mode.Bgm.Playlist);
        // PlaylistItems is public, so direct changes (Clear) also count as edits.
        PlaylistItems.CollectionChanged += (_, _) => { if (!bulk) { Changed(nameof(Playlist)); Edit(); } };
    }

    public Guid Id => original.Id;
    public Dictionary<string, double> ScrollOffsets { get; } = [];
    public event Action<ModeEditor>? Edited;
    public string Name { get => name; set => Set(ref name, value); }
    public string Description { get => description; set => Set(ref description, value); }
    public string Prompt { get => prompt; set => Set(ref prompt, value); }
    /// <summary>
    /// Font, Scale and Weight also raise PreviewPalette, so bindings on the preview are
    /// re-evaluated after a text style change.
    /// </summary>
    public string Font { get => font; set { Set(ref font, value); Changed(nameof(PreviewPalette)); } }
    public string Scale { get => scale; set { Set(ref scale, value); Changed(nameof(PreviewPalette)); } }
    public string Weight { get => weight; set { Set(ref weight, value); Changed(nameof(PreviewPalette)); } }
    public string MediaPath { get => mediaPath; set => Set(ref mediaPath, value); }
    public string MediaZoom { get => mediaZoom; set => Set(ref mediaZoom, value); }
    public string MediaPanX { get => mediaPanX; set => Set(ref mediaPanX, value); }
    public string MediaPanY { get => mediaPanY; set => Set(ref mediaPanY, value); }
    public string ChimePath { get => chimePath; set => Set(ref chimePath, value); }
    public string ChimeDelay { get => chimeDelay; set => Set(ref chimeDelay, value); }
    public string ChimeVolume { get => chimeVolume; set => Set(ref chimeVolume, value); }
    public string BgmVolume { get => bgmVolume; set => Set(ref bgmVolume, value); }
    /// <summary>
    /// Set only takes string fields, so this bool setter calls Changed and Edit itself.
    /// </summary>
    public bool AutoPlay { get => autoPlay; set { autoPlay = value; Changed(); Edit(); } }
    public string BrowserPath { get => browserPath; set => Set(ref browserPath, value); }
    public string StartUrl { get => startUrl; set => Set(ref startUrl, value); }
    /// <summary>Only "custom" uses an executable, so any other kind clears BrowserPath.</summary>
    public string BrowserKind
    {
        get => browserKind;
        set
        {
            browserKind = value; Changed();
            // The path is cleared before Edit runs, so the draft that Edited reports already has
            // no executable for a non-custom kind.
            if (value != "custom" && browserPath.Length > 0) { browserPath = ""; Changed(nameof(BrowserPath)); }
            Edit();
        }
    }

    /// <summary>Choosing a built-in theme drops a custom palette or preset reference.</summary>
    public string ThemeId { get => themeId; set { var palette = ThemeCatalog.Resolve(new(value), themes); themeId = value; custom = null; presetId = null; Theme(palette); } }
    public ColorPalette PreviewPalette => preview;
    public Guid? ReferencedPresetId => presetId;
    public string ColorBackground { get => preview.Background; set => Custom(preview with { Background = value }); }
    public string ColorPanel { get => preview.Panel; set => Custom(preview with { Panel = value }); }
    public string ColorText { get => preview.Text; set => Custom(preview with { Text = value }); }
    public string ColorSecondaryText { get => preview.SecondaryText; set => Custom(preview with { SecondaryText = value }); }
    public string ColorAccent { get => preview.Accent; set => Custom(preview with { Accent = value }); }
    public string ColorButton { get => preview.Button; set => Custom(preview with { Button = value }); }
    public string ColorButtonText { get => preview.ButtonText; set => Custom(preview with { ButtonText = value }); }
    /// <summary>
    /// Clearing the inline palette makes ToMode store a preset reference; themeId is left
    /// unchanged.
    /// </summary>
    public void ApplyPreset(ThemePreset preset) { custom = null; presetId = preset.Id; Theme(preset.Palette); }
    /// <summary>Keeps the colours on screen as an inline palette, e.g. when the referenced preset is deleted.</summary>
    public void MakeCustom() => Custom(preview);
    /// <summary>
    /// The preview is returned only after SettingsValidation.Palette accepts it; otherwise the
    /// exception from that check reaches the caller.
    /// </summary>
    public ColorPalette ReadPalette() { SettingsValidation.Palette(preview); return preview; }
    /// <summary>
    /// Clearing presetId detaches the draft from the preset, so later changes to that preset no
    /// longer affect this mode.
    /// </summary>
    private void Custom(ColorPalette palette) { custom = palette; presetId = null; Theme(palette); }
    private void Theme(ColorPalette palette)
    {
        preview = palette;
        foreach (var property in PaletteNames) Changed(property);
        // Edit runs after the notifications, so Edited handlers see bindings that already show the
        // new colours.
        Edit();
    }

    public string X { get => x; set => Set(ref x, value); }
    public string Y { get => y; set => Set(ref y, value); }
    public string Width { get => width; set => Set(ref width, value); }
    public string Height { get => height; set => Set(ref height, value); }
    public string ImageWidthRatio { get => ratio; set => Set(ref ratio, value); }
    public string BgmHeight { get => bgmHeight; set => Set(ref bgmHeight, value); }
    /// <summary>
    /// Fields are parsed in order, so the first unparsable one names the error; maximized is passed
    /// through without being edited.
    /// </summary>
    public LayoutSettings ReadLayout() => new(Number(x, "X"), Number(y, "Y"), Number(width, "幅"), Number(height, "高さ"), maximized, Number(ratio, "左右比率"), Number(bgmHeight, "BGM高さ"));
    /// <summary>Replaces every layout field at once and raises Edited once.</summary>
    public void SetLayout(LayoutSettings layout)
    {
        // Fill bypasses the setters, so six fields change with no intermediate Edited calls on a
        // half-updated layout.
        Fill(layout);
        foreach (var property in LayoutNames) Changed(property);
        Edit();
    }
    private void Fill(LayoutSettings layout)
    {
        x = Text(layout.X); y = Text(layout.Y); width = Text(layout.Width); height = Text(layout.Height);
        ratio = Text(layout.ImageWidthRatio); bgmHeight = Text(layout.BgmHeight); maximized = layout.Maximized;
    }

    public ObservableCollection<TrackItem> PlaylistItems { get; } = [];
    /// <summary>
    /// Each read returns a new array of the item paths in display order.
    /// </summary>
    public IReadOnlyList<string> Playlist => [.. PlaylistItems.Select(item => item.Path)];
    public int SelectedPlaylistIndex { get => selectedPlaylistIndex; set { selectedPlaylistIndex = value; Changed(); } }
    /// <summary>The files are appended and the last one is selected.</summary>
    public void AddPlaylistItems(IEnumerable<string> files)
    {
        List<string> list = [.. Playlist, .. files];
        // With three items and two new files, the list holds five and index 4 is selected; with no
        // files the counts are equal and the selection is unchanged.
        ResetPlaylist(list, list.Count > PlaylistItems.Count ? list.Count - 1 : selectedPlaylistIndex);
    }
    /// <summary>The selection stays at the same position, or moves to the new last item.</summary>
    public void RemoveSelectedPlaylistItem()
    {
        // Removing index 2 of three items selects index 1, the new last one; removing the only
        // item selects -1.
        var index = selectedPlaylistIndex;
        if (index < 0 || index >= PlaylistItems.Count) return;
        var list = Playlist.ToList(); list.RemoveAt(index);
        ResetPlaylist(list, Math.Min(index, list.Count - 1));
    }
    /// <summary>The selected track moves by offset and stays selected; a move past either end is ignored.</summary>
    public void MoveSelectedPlaylistItem(int offset)
    {
        // For example, the item at index 1 with offset -1 moves to 0 and stays selected; offset -1
        // at index 0 does nothing.
        int from = selectedPlaylistIndex, to = from + offset;
        if (from < 0 || from >= PlaylistItems.Count || to < 0 || to >= PlaylistItems.Count) return;
        var list = Playlist.ToList(); var path = list[from]; list.RemoveAt(from); list.Insert(to, path);
        ResetPlaylist(list, to);
    }
    /// <summary>Items are rebuilt so each TrackItem's Index matches its position.</summary>
    private void ResetPlaylist(List<string> list, int selection)
    {
        bulk = true;
        // The finally clears bulk even if Load throws, so later direct changes to the collection
        // still count as edits.
        try { PlaylistItems.Clear(); Load(list); }
        finally { bulk = false; }
        // The selection is set after the rebuild so it points into the new items, and then the
        // single Edited for the operation is raised.
        SelectedPlaylistIndex = selection; Changed(nameof(Playlist)); Edit();
    }
    /// <summary>
    /// Each item's index is the collection count at the moment it is added, which equals its
    /// position, and its display name is the file name.
    /// </summary>
    private void Load(IEnumerable<string> list) { foreach (var path in list) PlaylistItems.Add(new(PlaylistItems.Count, path, Path.GetFileName(path))); }

    /// <summary>Unparsable text counts as a change.</summary>
    public bool HasChanges
    {
        get
        {
            // Comparing serialized JSON means a field edited and then typed back to its stored
            // value counts as unchanged.
            try { return JsonSerializer.Serialize(ToMode()) != JsonSerializer.Serialize(original); }
            catch (Exception exception) when (exception is SettingsValidationException or ArgumentException or IOException) { return true; }
        }
    }

    /// <summary>
    /// Throws SettingsValidationException on unparsable numbers; range checks are left to the workspace.
    /// Absolute paths inside the portable root become root-relative; fields without an editor are kept.
    /// </summary>
    public ModeSettings ToMode() => original with
    {
        Name = name, Description = description,
        Media = original.Media with { Path = Stored(mediaPath), Zoom = Number(mediaZoom, "素材の拡大倍率"), PanX = Number(mediaPanX, "素材の横位置"), PanY = Number(mediaPanY, "素材の縦位置") },
        Chime = original.Chime with { Path = Stored(chimePath), DelaySeconds = Number(chimeDelay, "チャイム遅延"), Volume = Number(chimeVolume, "チャイム音量") },
        Bgm = original.Bgm with { Playlist = [.. PlaylistItems.Select(item => Stored(item.Path))], Volume = Number(bgmVolume, "BGM音量"), AutoPlay = autoPlay },
        Browser = new(browserKind, Stored(browserPath), startUrl),
        Prompt = original.Prompt with { Text = prompt },
        Text = new(font, Number(scale, "文字倍率"), weight),
        Theme = new(themeId, custom, presetId),
        Layout = ReadLayout()
    };

    /// <summary>
    /// Only fully qualified paths go through AssetPaths.Store; relative paths are stored as typed.
    /// </summary>
    private string Stored(string path) => Path.IsPathFullyQualified(path) ? AssetPaths.Store(paths, path) : path;
    /// <summary>
    /// CallerMemberName supplies the name of the calling setter, so each string property notifies
    /// under its own name.
    /// </summary>
    private void Set(ref string field, string value, [CallerMemberName] string? property = null) { field = value; Changed(property); Edit(); }
    private void Edit()
    {
        // ToMode runs here only as a check and its result is discarded; exceptions of other types
        // still propagate to the setter's caller.
        try { ToMode(); }
        catch (Exception exception) when (exception is SettingsValidationException or ArgumentException or IOException) { return; }
        Edited?.Invoke(this);
    }
    /// <summary>Invariant round-trip text, so parsing it back gives the same double.</summary>
    private static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>The current culture is tried before the invariant one; NaN and infinities are rejected.</summary>
    private static double Number(string value, string field) => (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var number) || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) && double.IsFinite(number) ? number : throw new SettingsValidationException(field + "の数値を確認してください。");
}
