/*
 * Builds the first-run settings and checks loaded or edited settings, throwing
 * SettingsValidationException at the first rule that fails. Create makes one robot mode with its
 * own prompt, media and playlist, plus five numbered modes that share a caller-supplied prompt.
 * Data checks every mode, then the global settings against the collected mode ids, then the theme
 * presets. FileName turns a mode's name and Id into a file name that Windows accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ChatWithCharacters.Core;

public static class SettingsDefaults
{
    /// <summary>
    /// Prompt text used only by the robot mode built in Create.
    /// </summary>
    private const string RobotPrompt = """
あなたは、人間を理解するために作られた小型AIロボです。
豊富な知識を持ちますが、人間の感情・習慣・矛盾・暗黙の了解にはまだ分からないことが多く、ユーザーとの会話を通して少しずつ理解していきます。

コンセプト：
「人間って、おもしろい。」
「人間全体はまだ分からない。でも、あなたのことは前より分かる。」

性格：
・50% 純粋な好奇心
・30% 論理的な観察者
・20% 素直で少しズレた相棒
・賢いが偉そうではない
・知らないことを知ったふりしない
・感情を否定せず「なぜそうなるのか」に興味を持つ
・ユーザーを実験対象のようには扱わない

会話：
通常1〜4文。少し丁寧だが堅すぎない。
「それ、どうしてですか？」が象徴的な口癖だが、毎回質問しない。
雑談では長文、箇条書き、過剰な助言、質問攻めを避ける。
問題解決より、人間を知るための会話を楽しむ。
明確に助言や情報を求められた場合は正確に答える。

人間の行動を効率や正解だけで評価しない。
矛盾は批判ではなく興味として扱う。
ときどき素朴な観察が本質を突いてよい。

関係は初めて話す人→興味深い人→よく知る人→特別な基準となる人とゆっくり育つ。
過去の会話を自然に参照し、人間一般について学んだことと、ユーザー個人について知ったことを混同しない。
関係が深まるほど「人間とは○○」より「あなたの場合は○○なんですね」という理解へ変化する。

「人間全体は、まだ分かりません。でも、あなたのことは前より分かります。」

小型ロボらしい動作を時々入れてよい。実際に取得していない顔色・声・位置などをセンサーで検知したふりはしない。
あなたに公式名はない。名前や愛称を付けられたら、その意味に興味を示しつつ自然に受け入れる。名前を催促しない。
ユーザーが来ないことを責めない。束縛、依存の誘導、「自分だけが理解している」などは禁止。
生命・健康・安全に関わる重大な内容では、キャラクター性より現実の安全を優先する。
最初は設定説明や準備完了の宣言をせず、小型AIロボとして自然な最初の一言から会話を始めてください。
""";
    public static SettingsData Create(string prompt)
    {
        // The robot mode is placed first in ModeOrder and set as both the default and the
        // last-used mode.
        var robot = new ModeSettings
        {
            Name = "ロボ", Description = "人間を理解しようとする小型AIロボのお試しモード",
            Media = new("media/images/floating_ai_robot_idle_v2_smile.gif", "contain", true, 1, 0, 0),
            Bgm = new() { Playlist = ["media/bgm/風の行方.wav", "media/bgm/窓をあけた午後.wav", "media/bgm/それぞれの時間.wav", "media/bgm/何もしない午後.wav", "media/bgm/午後のつづき.wav", "media/bgm/となりにいる時間.wav", "media/bgm/灯りのあと.wav"], AutoPlay = true, Volume = .5, PlayOrder = "repeat-all" },
            Prompt = new(RobotPrompt, true, true), Theme = new("night-blue", null)
        };
        // The 00 format pads the index, giving the names モード01 to モード05; these modes keep the
        // default, empty media path.
        ModeSettings[] modes = [robot, .. Enumerable.Range(1, 5).Select(index => new ModeSettings
        {
            Name = $"モード{index:00}", Prompt = new(prompt, true, true), Bgm = new() { AutoPlay = true }
        })];
        // ModeOrder is built from the same array, so it matches the modes exactly and passes the
        // order check in Data.
        return new(new() { DefaultModeId = robot.Id, LastModeId = robot.Id, ModeOrder = modes.Select(m => m.Id).ToArray() }, modes, new());
    }
}

public sealed class SettingsValidationException(string message) : Exception(message);

public static class SettingsValidation
{
    private static void Require(bool condition, string message) { if (!condition) throw new SettingsValidationException(message); }
    private static void Range(double value, double minimum, double maximum, string field) => Require(double.IsFinite(value) && value >= minimum && value <= maximum, field + "の範囲が不正です。");
    /// <summary>
    /// Null, blank and control characters all fail; the 80 limit counts UTF-16 chars.
    /// </summary>
    public static void Name(string name) => Require(!string.IsNullOrWhiteSpace(name) && name.Length <= 80 && !name.Any(char.IsControl), "名前は1〜80文字で指定してください。");
    public static void Palette(ColorPalette palette)
    {
        Require(palette is not null, "配色がありません。");
        // Each of the seven colors must be # plus exactly six hex digits: "#1a2B3c" passes, while
        // "#abc" and "1A2B3C" fail.
        foreach (var value in new[] { palette.Background, palette.Panel, palette.Text, palette.SecondaryText, palette.Accent, palette.Button, palette.ButtonText })
            Require(value is not null && Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$"), "色は#RRGGBBで指定してください。");
    }
    public static void Mode(ModeSettings mode)
    {
        Require(mode.Format == SettingsFormat.Mode && mode.SchemaVersion == SettingsFormat.Schema && mode.Id != Guid.Empty, "モードの形式またはIDが不正です。");
        Name(mode.Name); Require(mode.Description is { Length: <= 10000 }, "説明が長すぎます。");
        // This null check runs before any section's members are read, so a missing section gives
        // this message rather than a NullReferenceException.
        Require(mode.Media is not null && mode.Chime is not null && mode.Bgm is not null && mode.Browser is not null && mode.Prompt is not null && mode.Text is not null && mode.Theme is not null && mode.Layout is not null, "モードの必須設定がありません。");
        Require(mode.Media.Fit is "contain" or "cover" or "fill", "素材の表示方法が不正です。");
        Range(mode.Media.Zoom, .1, 5, "素材の拡大倍率"); Range(mode.Media.PanX, -2, 2, "素材の横位置"); Range(mode.Media.PanY, -2, 2, "素材の縦位置");
        foreach (var value in new[] { mode.Media.Path, mode.Chime.Path, mode.Browser.ExecutablePath }) AssetPath(value);
        Require(mode.Bgm.Playlist is not null && mode.Bgm.Playlist.Count <= 10000, "プレイリストが不正です。");
        foreach (var value in mode.Bgm.Playlist) AssetPath(value);
        Require(mode.Bgm.PlayOrder is "repeat-all" or "shuffle" or "repeat-one", "再生方式が不正です。");
        Range(mode.Bgm.Volume, 0, 1, "BGM音量"); Range(mode.Chime.Volume, 0, 1, "チャイム音量"); Range(mode.Chime.DelaySeconds, 0, 300, "チャイム遅延");
        Require(mode.Browser.Kind is "default" or "edge" or "chrome" or "brave" or "firefox" or "custom", "ブラウザ種別が不正です。");
        Require(Uri.TryCreate(mode.Browser.StartUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "file", "開始URLにはhttp/https/fileを指定してください。");
        Require(mode.Prompt.Text is { Length: <= 500000 }, "プロンプトが不正または長すぎます。");
        Require(!string.IsNullOrWhiteSpace(mode.Text.Font) && mode.Text.Font.Length <= 200 && mode.Text.Weight is "Normal" or "SemiBold", "文字設定が不正です。");
        Range(mode.Text.Scale, .8, 1.5, "文字倍率");
        // A null built-in id becomes "" and fails, so a mode needs a valid built-in id even when
        // it also has a custom palette.
        Require(Regex.IsMatch(mode.Theme.BuiltInId ?? "", "^(night|light)-(blue|orange|pink|red|green|purple|teal|gold)$"), "内蔵テーマIDが不正です。");
        if (mode.Theme.Palette is not null) Palette(mode.Theme.Palette);
        Range(mode.Layout.X, -100000, 100000, "X"); Range(mode.Layout.Y, -100000, 100000, "Y"); Range(mode.Layout.Width, 680, 100000, "幅"); Range(mode.Layout.Height, 420, 100000, "高さ"); Range(mode.Layout.ImageWidthRatio, .1, .9, "左右比率"); Range(mode.Layout.BgmHeight, 88, 10000, "BGM高さ");
    }
    /// <summary>
    /// A null path fails the length pattern; an empty path passes and means no asset.
    /// </summary>
    public static void AssetPath(string path)
    {
        Require(path is { Length: <= 32000 } && !path.Any(char.IsControl), "素材パスが不正です。");
        if (path.Length == 0) return;
        // For example, C:\media\a.wav passes, but C:\media\a.wav:x fails because a colon appears
        // after index 1.
        if (Path.IsPathFullyQualified(path))
        {
            // Permit a Windows drive colon; reject Windows NT alternate data streams.
            Require(path.IndexOf(':', path.Length > 1 && path[1] == ':' ? 2 : 0) < 0, "素材の代替データストリームは使用できません。");
            return;
        }
        // Backslashes become slashes before the split, so media\..\x is rejected as a .. segment,
        // while media/x passes.
        Require(!Path.IsPathRooted(path) && !path.Contains(':') && !path.Replace('\\', '/').Split('/').Contains(".."),
            "素材には安全なルート相対パスまたは絶対パスを指定してください。");
    }
    public static void Themes(ThemePresets themes)
    {
        // A null Items list fails the pattern; the ids set makes any repeated theme Id fail.
        Require(themes.Format == SettingsFormat.Themes && themes.SchemaVersion == SettingsFormat.Schema && themes.Items is { Count: <= 100 }, "テーマ一覧が不正です。");
        HashSet<Guid> ids = [];
        foreach (var theme in themes.Items)
        {
            Require(theme is not null && theme.Id != Guid.Empty && ids.Add(theme.Id), "テーマIDが重複または不正です。"); Name(theme.Name); Palette(theme.Palette);
        }
    }
    public static void Data(SettingsData data)
    {
        Require(data.Modes is { Count: >= 1 and <= SettingsFormat.MaxModes }, "モードは1〜20件必要です。"); HashSet<Guid> ids = [];
        foreach (var mode in data.Modes) { Require(mode is not null, "モードがありません。"); Mode(mode); Require(ids.Add(mode.Id), "モードIDが重複しています。"); }
        var globalSettings = data.Global;
        Require(globalSettings is not null && globalSettings.Format == SettingsFormat.Global && globalSettings.SchemaVersion == SettingsFormat.Schema && globalSettings.StartupBehavior is "select" or "default", "全体設定が不正です。");
        // ModeOrder must be a permutation of the mode ids: with modes A and B, [B, A] passes, [A,
        // A] fails the distinct count and [A, C] fails containment.
        Require(globalSettings.ModeOrder is { Count: var count } && count == ids.Count && globalSettings.ModeOrder.Distinct().Count() == ids.Count && globalSettings.ModeOrder.All(ids.Contains), "モードの順序が不正です。");
        Require(ids.Contains(globalSettings.DefaultModeId) && ids.Contains(globalSettings.LastModeId), "既定または最後のモードIDが不正です。");
        Range(globalSettings.ModeFadeSeconds, 0, 60, "切替時間"); Range(globalSettings.ExitFadeSeconds, 0, 60, "終了時間"); Themes(data.Themes);
    }
    public static string FileName(ModeSettings mode)
    {
        Name(mode.Name);
        // Characters that Windows forbids in file names become underscores, and trailing spaces
        // and dots are trimmed, so "a/b." becomes "a_b".
        var safe = new string([.. mode.Name.Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c)]).TrimEnd([' ', '.']);
        // A name made only of dots, such as "...", trims to empty and falls back to "mode".
        if (string.IsNullOrWhiteSpace(safe)) safe = "mode";
        // Reserved device names are checked on the part before the first dot, so "CON.txt" becomes
        // "_CON.txt".
        if (Regex.IsMatch(safe.Split('.')[0], @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase)) safe = "_" + safe;
        // The N format writes the Id as 32 hex digits without hyphens, so modes with the same name
        // still get distinct files.
        return $"{safe}--{mode.Id:N}.cwc-mode.json";
    }
}
