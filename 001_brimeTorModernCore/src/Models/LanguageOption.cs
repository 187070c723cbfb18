/*
 * Holds one language's names, locale and two extra codes as mutable strings that default to empty,
 * and derives a label for display from the two names.
 */
namespace brimeTor.Modern.Core.Models;

public class LanguageOption
{
    public string NativeName { get; set; } = string.Empty;
    public string ItalianName { get; set; } = string.Empty;
    public string Locale { get; set; } = string.Empty;
    public string RIndex { get; set; } = string.Empty;
    public string WolPrefix { get; set; } = string.Empty;

    /// <summary>
    /// Shows one name when both match, so "Italiano" for both gives "Italiano"; otherwise the
    /// Italian name comes first, then a dash and the native name.
    /// </summary>
    public string DisplayName =>
        NativeName == ItalianName ? ItalianName : $"{ItalianName} — {NativeName}";

    public LanguageOption() { }

    public LanguageOption(
        string nativeName,
        string italianName,
        string locale,
        string rIndex,
        string wolPrefix)
    {
        NativeName = nativeName;
        ItalianName = italianName;
        Locale = locale;
        RIndex = rIndex;
        WolPrefix = wolPrefix;
    }
}
