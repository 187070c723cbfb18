/*
 * Pairs a screen's numeric index with the text shown for it.
 */
namespace brimeTor.Modern.UI;

public class ScreenInfo
{
    public int Index { get; set; }
    public string DisplayName { get; set; } = string.Empty;
}
