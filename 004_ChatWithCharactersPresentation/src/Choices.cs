/*
 * Builds the theme choices as id and label pairs from two tones and eight hues, giving sixteen
 * entries such as "night-blue"; ToString returns the label so selectors display it.
 */
namespace ChatWithCharacters.Presentation;

public sealed record Choice(string Id, string Label)
{
    public override string ToString() => Label;
}

public static class Choices
{
    /// <summary>The 16 built-in themes of ThemeCatalog: every night hue, then every light hue.</summary>
    public static IReadOnlyList<Choice> Themes { get; } =
    [
        .. from tone in new[] { ("night", "ダーク"), ("light", "ライト") }
           from hue in new[] { ("blue", "青"), ("orange", "橙"), ("pink", "桃"), ("red", "赤"), ("green", "緑"), ("purple", "紫"), ("teal", "青緑"), ("gold", "金") }
           select new Choice($"{tone.Item1}-{hue.Item1}", $"{tone.Item2}・{hue.Item2}")
    ];
}
