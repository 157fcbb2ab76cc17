using ChatWithCharacters.Core;

namespace ChatWithCharacters.Presentation;

/// <summary>The monitor work area in screen units (device-independent pixels).</summary>
public sealed record WorkArea(double X, double Y, double Width, double Height);

public static class LayoutPolicy
{
    /// <summary>
    /// Size goes in the validation limits (680×420 at least) and within the area, then the origin is moved
    /// so the whole window lies inside. The BGM row keeps 88 and at most half the height. An area smaller
    /// than the minimum window cannot hold any layout and throws.
    /// </summary>
    public static LayoutSettings Fit(LayoutSettings layout, WorkArea area)
    {
        if (!(area.Width >= 680 && area.Height >= 420)) throw new InvalidOperationException($"画面の作業領域（{area.Width:0}×{area.Height:0}）が最小サイズ680×420より小さいため配置できません。");
        var width = Math.Clamp(layout.Width, 680, area.Width);
        var height = Math.Clamp(layout.Height, 420, area.Height);
        return layout with
        {
            X = Math.Clamp(layout.X, area.X, area.X + area.Width - width),
            Y = Math.Clamp(layout.Y, area.Y, area.Y + area.Height - height),
            Width = width, Height = height,
            ImageWidthRatio = Math.Clamp(layout.ImageWidthRatio, .1, .9),
            BgmHeight = Math.Clamp(layout.BgmHeight, 88, height / 2)
        };
    }

    /// <summary>Fills the work area exactly, as a normal (not maximized) window.</summary>
    public static LayoutSettings Auto(LayoutSettings layout, WorkArea area)
        => Fit(layout with { X = area.X, Y = area.Y, Width = area.Width, Height = area.Height, Maximized = false }, area);

    /// <summary>
    /// dx/dy are screen units. A resize keeps the origin and stops at the area's right and bottom edges;
    /// "split" turns dx into a ratio of the width; dragging the BGM border up (negative dy) enlarges it.
    /// </summary>
    public static LayoutSettings Drag(LayoutSettings layout, WorkArea area, string operation, double dx, double dy) => Fit(operation switch
    {
        "move" => layout with { X = layout.X + dx, Y = layout.Y + dy },
        "resize" => layout with { Width = Math.Min(layout.Width + dx, area.X + area.Width - layout.X), Height = Math.Min(layout.Height + dy, area.Y + area.Height - layout.Y) },
        "split" => layout with { ImageWidthRatio = layout.ImageWidthRatio + dx / layout.Width },
        "bgm" => layout with { BgmHeight = layout.BgmHeight - dy },
        _ => throw new ArgumentException("不明な配置操作です: " + operation)
    }, area);
}
