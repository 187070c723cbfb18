/*
 * Builds a fixed catalog of ten projection skins, each carrying a dark and a light preview palette
 * of frozen brushes, and exposes whichever palette the IsDarkPreview flag selects through seven
 * bindable brush properties. Flipping the flag raises a change notification for every preview
 * brush, so bound previews repaint together. All brushes are created once, inside BuildCatalog, by
 * small helpers that parse hex strings, build solid or diagonal gradient brushes and freeze them.
 * A separate one-way converter scales a bound double by a factor taken from the binding's
 * ConverterParameter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace brimeTor.Modern.UI;

/// <summary>
/// Catalogo delle 10 skin di proiezione con i pennelli di preview.
/// Pennelli statici, congelati alla costruzione: nessun costo runtime
/// (nessun recolor, nessun offscreen, nessun Bitmap).
/// </summary>
public sealed class ProjectionTemplateOption : INotifyPropertyChanged
{
    /// <summary>
    /// Both palettes are fixed at construction; only the choice of which one is read changes
    /// afterwards.
    /// </summary>
    readonly PreviewPalette _dark;
    readonly PreviewPalette _light;

    public ProjectionTemplateOption(string id, string displayName, string description,
        PreviewPalette dark, PreviewPalette light)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        _dark = dark;
        _light = light;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }

    /// <summary>
    /// Starts true, so a new option shows its dark palette until a caller sets the flag to false.
    /// </summary>
    bool _isDarkPreview = true;

    /// <summary>Sceglie la palette di preview: scura (true) o chiara (false).</summary>
    public bool IsDarkPreview
    {
        get => _isDarkPreview;
        set
        {
            // Returning early on an unchanged value avoids firing seven notifications for nothing.
            if (_isDarkPreview == value) return;
            _isDarkPreview = value;
            RaisePreviewChanged();
        }
    }

    /// <summary>
    /// Every Preview* getter reads through this selector, so all seven brushes switch palettes at
    /// the same moment.
    /// </summary>
    PreviewPalette P => _isDarkPreview ? _dark : _light;

    /// <summary>
    /// These getters have no setters and no backing fields, so bindings learn of a new value only
    /// from RaisePreviewChanged.
    /// </summary>
    public Brush PreviewBackground => P.Background;
    public Brush PreviewCard => P.Card;
    public Brush PreviewCardBorder => P.CardBorder;
    public Brush PreviewAccent => P.Accent;
    public Brush PreviewOnAccent => P.OnAccent;
    public Brush PreviewText => P.Text;
    public Brush PreviewTrack => P.Track;

    public event PropertyChangedEventHandler? PropertyChanged;

    void RaisePreviewChanged()
    {
        // One event per brush property, named with nameof so a renamed property keeps matching. No
        // event is raised for IsDarkPreview itself.
        PropertyChanged?.Invoke(this, new(nameof(PreviewBackground)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewCard)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewCardBorder)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewAccent)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewOnAccent)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewText)));
        PropertyChanged?.Invoke(this, new(nameof(PreviewTrack)));
    }

    /// <summary>
    /// Accepts #RRGGBB and #AARRGGBB strings; for example "#33FFFFFF" is white with alpha 0x33,
    /// about 20% opacity. A string that cannot be parsed makes the call throw, which would surface
    /// while BuildCatalog runs.
    /// </summary>
    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static SolidColorBrush S(string hex)
    {
        var b = new SolidColorBrush(C(hex));
        // A frozen brush is immutable, carries no change tracking and can be read from other
        // threads, so one instance can back any number of bound elements.
        b.Freeze();
        return b;
    }

    static LinearGradientBrush G(params string[] hexes)
    {
        // In the default relative coordinates this runs diagonally from the top-left to the
        // bottom-right corner of whatever the brush fills.
        var b = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        for (var i = 0; i < hexes.Length; i++)
        {
            // Stops are spread evenly: three colors land at 0, 0.5 and 1, two at 0 and 1. A single
            // color is pinned to 0 so the divisor hexes.Length - 1 is never zero; no colors at all
            // yields a brush with no stops.
            var offset = hexes.Length == 1 ? 0d : i / (double)(hexes.Length - 1);
            b.GradientStops.Add(new(C(hexes[i]), offset));
        }
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Every call builds fresh options and fresh brushes, so each caller gets its own instances
    /// with an independent IsDarkPreview flag. List order is the order the options appear in, and
    /// each Id repeats its display name.
    /// </summary>
    public static ObservableCollection<ProjectionTemplateOption> BuildCatalog() =>
    [
        new("Slate", "Slate", "Predefinito · Navy e blu elettrico",
            dark: new() { Background = S("#0F172A"), Card = S("#151F32"), CardBorder = S("#2A3951"), Accent = S("#3B82F6"), OnAccent = S("#FFFFFF"), Text = S("#F8FAFC"), Track = S("#1E293B") },
            light: new() { Background = S("#F1F5F9"), Card = S("#FFFFFF"), CardBorder = S("#CBD5E1"), Accent = S("#2563EB"), OnAccent = S("#FFFFFF"), Text = S("#0F172A"), Track = S("#E2E8F0") }),

        new("Onyx", "Onyx", "Nero assoluto e ciano · massimo contrasto",
            dark: new() { Background = S("#000000"), Card = S("#0A0A0A"), CardBorder = S("#1F1F1F"), Accent = S("#22D3EE"), OnAccent = S("#00141A"), Text = S("#FFFFFF"), Track = S("#1A1A1A") },
            light: new() { Background = S("#FFFFFF"), Card = S("#FFFFFF"), CardBorder = S("#111111"), Accent = S("#0E7490"), OnAccent = S("#FFFFFF"), Text = S("#000000"), Track = S("#E5E5E5") }),

        new("Sepia", "Sepia", "Crema e ambra, serif · caldo ed editoriale",
            dark: new() { Background = S("#1C1614"), Card = S("#261E1A"), CardBorder = S("#3D322B"), Accent = S("#E0A458"), OnAccent = S("#2B1C0E"), Text = S("#F5EBDD"), Track = S("#332821") },
            light: new() { Background = S("#FBF6EE"), Card = S("#FFFDF8"), CardBorder = S("#E7DBC8"), Accent = S("#B45309"), OnAccent = S("#FFFFFF"), Text = S("#2B2018"), Track = S("#EFE6D6") }),

        new("Sage", "Sage", "Verde salvia e bosco · riposante",
            dark: new() { Background = S("#11201A"), Card = S("#16291F"), CardBorder = S("#274034"), Accent = S("#4F9E6E"), OnAccent = S("#FFFFFF"), Text = S("#ECF5EE"), Track = S("#1E3328") },
            light: new() { Background = S("#EEF4EE"), Card = S("#FFFFFF"), CardBorder = S("#CDE0D2"), Accent = S("#2F855A"), OnAccent = S("#FFFFFF"), Text = S("#1B2D22"), Track = S("#DCEBE0") }),

        new("Aurora", "Aurora", "Sfumato indaco-teal, vetro · atmosferico",
            dark: new() { Background = G("#1E1B4B", "#312E81", "#0F766E"), Card = S("#33FFFFFF"), CardBorder = S("#66FFFFFF"), Accent = G("#6366F1", "#0EA5E9"), OnAccent = S("#FFFFFF"), Text = S("#F5F3FF"), Track = S("#40FFFFFF") },
            light: new() { Background = G("#EEF2FF", "#E0F2FE", "#FCE7F3"), Card = S("#CCFFFFFF"), CardBorder = S("#99C7D2FE"), Accent = G("#6366F1", "#0EA5E9"), OnAccent = S("#FFFFFF"), Text = S("#1E1B4B"), Track = S("#D9E2FF") }),

        new("Heritage", "Heritage", "Blu notte e oro, serif · istituzionale",
            dark: new() { Background = G("#0B1220", "#0E1A2B"), Card = S("#11203A"), CardBorder = S("#3A4A63"), Accent = S("#C9A24B"), OnAccent = S("#1A1405"), Text = S("#F4F1E9"), Track = S("#1A2A44") },
            light: new() { Background = G("#F4F1E9", "#ECE6D6"), Card = S("#FFFFFF"), CardBorder = S("#D8CFB8"), Accent = S("#9A7B2E"), OnAccent = S("#FFFFFF"), Text = S("#1A2438"), Track = S("#E6DEC8") }),

        new("Mono", "Mono", "Acromatico ink/paper · overtime rosso = unico colore",
            dark: new() { Background = S("#141414"), Card = S("#1E1E1E"), CardBorder = S("#333333"), Accent = S("#E5E5E5"), OnAccent = S("#141414"), Text = S("#FAFAFA"), Track = S("#2E2E2E") },
            light: new() { Background = S("#F5F5F5"), Card = S("#FFFFFF"), CardBorder = S("#D4D4D4"), Accent = S("#171717"), OnAccent = S("#FFFFFF"), Text = S("#0A0A0A"), Track = S("#E5E5E5") }),

        new("Amethyst", "Amethyst", "Viola/ametista · moderno e ricco",
            dark: new() { Background = S("#1A1025"), Card = S("#241634"), CardBorder = S("#3A2754"), Accent = S("#A855F7"), OnAccent = S("#1A0A2E"), Text = S("#F5F0FF"), Track = S("#2A1B3D") },
            light: new() { Background = S("#F7F2FD"), Card = S("#FFFFFF"), CardBorder = S("#E4D6F5"), Accent = S("#7E22CE"), OnAccent = S("#FFFFFF"), Text = S("#2E1A40"), Track = S("#EDE3F8") }),

        new("Lagoon", "Lagoon", "Teal/petrolio · fresco e calmo",
            dark: new() { Background = S("#072422"), Card = S("#0C302D"), CardBorder = S("#155049"), Accent = S("#14B8A6"), OnAccent = S("#042E2A"), Text = S("#ECFEFB"), Track = S("#103D38") },
            light: new() { Background = S("#ECFBF8"), Card = S("#FFFFFF"), CardBorder = S("#C3E9E2"), Accent = S("#0D9488"), OnAccent = S("#FFFFFF"), Text = S("#0C302D"), Track = S("#D5F0EB") }),

        new("Sunrise", "Sunrise", "Sfumato caldo · alba plum→terracotta",
            dark: new() { Background = G("#2A1330", "#6E2C3A", "#B5532F"), Card = S("#2E1C18"), CardBorder = S("#573029"), Accent = G("#F59E0B", "#FB7185"), OnAccent = S("#2B1205"), Text = S("#FFF3EC"), Track = S("#43251F") },
            light: new() { Background = G("#FFF7ED", "#FFE4E6", "#FEF3C7"), Card = S("#FFFCF7"), CardBorder = S("#F1D9C4"), Accent = G("#EA580C", "#F43F5E"), OnAccent = S("#FFFFFF"), Text = S("#44260F"), Track = S("#FBE6D4") })
    ];
}

/// <summary>Valore × fattore (ConverterParameter, formato invariante) → px.</summary>
public class RatioConverter : IValueConverter
{
    /// <summary>
    /// For example, a value of 1920.0 with ConverterParameter "0.25" returns 480.0. Parsing uses
    /// the invariant culture, so "0.25" works under any UI culture, while "0,25" is rejected
    /// because the Float style allows no thousands separator.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double d &&
            double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor))
        {
            return d * factor;
        }
        // Reached when the value is not a boxed double (an int or null, say) or the parameter is
        // missing or unparseable; DoNothing leaves the target property at its current value
        // instead of assigning one.
        return Binding.DoNothing;
    }

    /// <summary>
    /// The conversion is one-way only; a two-way binding that pushes a value back through this
    /// converter gets this exception.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
