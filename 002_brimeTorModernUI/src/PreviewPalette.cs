using System.Windows.Media;

namespace brimeTor.Modern.UI;

/// <summary>
/// The seven brushes of one preview of a projection skin, dark or light.
/// </summary>
public sealed class PreviewPalette
{
    public required Brush Background { get; init; }
    public required Brush Card { get; init; }
    public required Brush CardBorder { get; init; }
    public required Brush Accent { get; init; }
    public required Brush OnAccent { get; init; }
    public required Brush Text { get; init; }
    public required Brush Track { get; init; }
}
