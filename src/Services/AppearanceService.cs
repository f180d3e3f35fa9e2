/*
 * Tracks the current theme and accent, builds a WPF ResourceDictionary palette for them and swaps
 * it into the application's merged dictionaries. The constructor only sets in-memory defaults;
 * nothing reaches the resources until Initialize or an Apply method runs. Initialize reads stored
 * settings without saving, while the Apply methods save by default. A palette starts from the
 * light or dark theme XAML, then dark surfaces are overridden with fixed or hue-tinted colors, and
 * accent keys are recolored last. After each change MaterialDesign's theme is updated, choices are
 * written to settings and AppearanceChanged is raised.
 */
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace PubgRecoilController.Services;

/// <summary>
/// A SurfaceHue of -1 means the accent has no tinted surfaces; CreatePalette tints dark surfaces
/// only when it is zero or more.
/// </summary>
public sealed record AppearanceOption(string Id, string NameKey, Color Color, double SurfaceHue = -1, double SurfaceSaturation = 0)
{
    /// <summary>
    /// Built once from the Color parameter and frozen, so the brush is read-only.
    /// </summary>
    public Brush Swatch { get; } = CreateSwatch(Color);

    private static Brush CreateSwatch(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

public sealed class AppearanceService
{
    private readonly ClientSettingsService settings;
    private readonly LocalizationService localization;
    private const string ThemeMarker = "Styles/Themes/";
    /// <summary>
    /// Maps older accent ids to current ones: "green" becomes "jade", and both "default" and
    /// "silver" become graphite. Referencing the const declared below is fine because constants are
    /// resolved at compile time.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyAccents = new(StringComparer.OrdinalIgnoreCase)
    {
        ["default"] = GraphiteAccent,
        ["silver"] = GraphiteAccent,
        ["green"] = "jade",
        ["orange"] = "brass",
        ["red"] = "garnet",
        ["blue"] = "glacier"
    };
    public const string GraphiteAccent = "graphite";
    public const string VegaAccent = "vega";
    private const string DefaultAccent = VegaAccent;

    public static IReadOnlyList<AppearanceOption> Themes { get; } =
    [
        new("dark", "Theme.Dark", Color.FromRgb(7, 17, 29)),
        new("light", "Theme.Light", Color.FromRgb(237, 245, 248))
    ];

    /// <summary>
    /// The optional last two values are the surface hue in degrees and the saturation from 0 to 1
    /// used for dark tinted surfaces; vega and graphite keep -1 and get their own handling in
    /// CreatePalette.
    /// </summary>
    public static IReadOnlyList<AppearanceOption> Accents { get; } =
    [
        new(VegaAccent, "Accent.Vega", Color.FromRgb(241, 107, 134)),
        new(GraphiteAccent, "Accent.Graphite", Color.FromRgb(233, 171, 122)),
        new("olive", "Accent.Olive", Color.FromRgb(181, 194, 126), 75, 0.10),
        new("steel", "Accent.Steel", Color.FromRgb(143, 180, 220), 212, 0.16),
        new("brass", "Accent.Brass", Color.FromRgb(217, 180, 90), 40, 0.10),
        new("jade", "Accent.Jade", Color.FromRgb(127, 198, 166), 160, 0.10),
        new("desert", "Accent.Desert", Color.FromRgb(227, 194, 143), 30, 0.12),
        new("garnet", "Accent.Garnet", Color.FromRgb(226, 135, 143), 350, 0.10),
        new("amethyst", "Accent.Amethyst", Color.FromRgb(183, 164, 234), 255, 0.12),
        new("glacier", "Accent.Glacier", Color.FromRgb(150, 204, 210), 190, 0.12)
    ];

    public AppearanceService(ClientSettingsService settings, LocalizationService localization)
    {
        this.settings = settings;
        this.localization = localization;
        CurrentTheme = "dark";
        CurrentAccent = DefaultAccent;
    }

    public event EventHandler? AppearanceChanged;

    public string CurrentTheme { get; private set; }
    public string CurrentAccent { get; private set; }
    public string CurrentLanguage => localization.CurrentLanguage;
    /// <summary>
    /// CurrentTheme is always normalized, so it holds only "dark" or "light".
    /// </summary>
    public bool IsDark => CurrentTheme == "dark";

    /// <summary>
    /// Anything other than a case-insensitive "light", including null or misspelled values, becomes
    /// "dark".
    /// </summary>
    public static string NormalizeTheme(string? theme)
    {
        return string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
    }

    /// <summary>
    /// Current ids are checked first and returned in their canonical case, then legacy ids, else
    /// vega. Example: " GREEN " trims to "GREEN", matches no current id, and maps through the
    /// legacy table to "jade".
    /// </summary>
    public static string NormalizeAccent(string? accent)
    {
        var value = accent?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return DefaultAccent;
        }

        var option = Accents.FirstOrDefault(a => string.Equals(a.Id, value, StringComparison.OrdinalIgnoreCase));
        if (option is not null) return option.Id;
        if (LegacyAccents.TryGetValue(value, out var legacy)) return legacy;

        return DefaultAccent;
    }

    /// <summary>
    /// True for current and legacy ids, letting a caller tell a recognized value from one
    /// NormalizeAccent would quietly turn into vega.
    /// </summary>
    public static bool IsAccent(string? value)
    {
        var name = value?.Trim();
        return !string.IsNullOrEmpty(name) && (LegacyAccents.ContainsKey(name) || Accents.Any(option => string.Equals(option.Id, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Startup passes persist false so stored values are not rewritten. The palette and the
    /// language each raise AppearanceChanged, so this raises it twice.
    /// </summary>
    public void Initialize()
    {
        CurrentTheme = NormalizeTheme(settings.Current.Theme);
        CurrentAccent = NormalizeAccent(settings.Current.Accent);
        ApplyPalette(persist: false);
        ApplyLanguage(settings.Current.Language, persist: false);
    }

    public void ToggleTheme()
    {
        ApplyTheme(IsDark ? "light" : "dark");
    }

    public void ToggleLanguage()
    {
        ApplyLanguage(localization.IsEnglish ? "ru" : "en");
    }

    public void ApplyTheme(string theme, bool persist = true)
    {
        CurrentTheme = NormalizeTheme(theme);
        ApplyPalette(persist);
    }

    public void ApplyAccent(string accent, bool persist = true)
    {
        CurrentAccent = NormalizeAccent(accent);
        ApplyPalette(persist);
    }

    /// <summary>
    /// Settings get the language the localization service settled on, not the raw argument.
    /// SaveAsync is not awaited, so a failed save is not observed here.
    /// </summary>
    public void ApplyLanguage(string? language, bool persist = true)
    {
        localization.Apply(language);
        settings.Current.Language = localization.CurrentLanguage;
        if (persist)
        {
            _ = settings.SaveAsync();
        }

        AppearanceChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string key, params object[] args)
    {
        return localization.Text(key, args);
    }

    /// <summary>
    /// The accent is normalized again so the First lookup cannot fail. The old theme dictionary is
    /// found by its Source path and the new one takes its index, keeping merge order, since later
    /// dictionaries override earlier ones; with none found it goes in at index 0.
    /// </summary>
    private void ApplyPalette(bool persist)
    {
        var isLight = !IsDark;
        CurrentAccent = NormalizeAccent(CurrentAccent);
        var accent = Accents.First(option => option.Id == CurrentAccent);
        var resources = Application.Current.Resources.MergedDictionaries;
        // Dictionaries built in code may have no Source; comparing to true treats that as no
        // match. The replacement has a Source under the marker, so the next call finds it.
        var current = resources.FirstOrDefault(x => x.Source?.OriginalString.Contains(ThemeMarker, StringComparison.OrdinalIgnoreCase) == true);
        var replacement = CreatePalette(CurrentTheme, CurrentAccent);
        var index = current is null ? 0 : resources.IndexOf(current);
        if (current is not null)
        {
            resources.Remove(current);
        }

        resources.Insert(Math.Max(0, index), replacement);

        var helper = new PaletteHelper();
        var theme = helper.GetTheme();
        theme.SetBaseTheme(isLight ? BaseTheme.Light : BaseTheme.Dark);
        // AccentColor is written by RecolorAccent, so MaterialDesign gets the recolored accent,
        // such as the darker vega in light mode, with the option color as fallback.
        theme.SetPrimaryColor(replacement["AccentColor"] is Color primary ? primary : accent.Color);
        helper.SetTheme(theme);

        settings.Current.Theme = CurrentTheme;
        settings.Current.Accent = CurrentAccent;
        if (persist)
        {
            _ = settings.SaveAsync();
        }

        AppearanceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Light palettes keep the XAML surfaces and change only accent keys. Dark graphite gets fixed
    /// surfaces, other dark accents with a hue get tinted ones, and vega has neither, using its own
    /// overrides instead. RecolorAccent runs last because it reads the final AppBackgroundColor.
    /// </summary>
    internal static ResourceDictionary CreatePalette(string theme, string accentId)
    {
        var isLight = NormalizeTheme(theme) == "light";
        // NormalizeAccent always returns an id present in Accents, so First finds a match.
        var accent = Accents.First(a => a.Id == NormalizeAccent(accentId));
        var palette = new ResourceDictionary { Source = new Uri($"pack://application:,,,/PubgRecoilController;component/Styles/Themes/{(isLight ? "LightTheme" : "DarkTheme")}.xaml", UriKind.Absolute) };
        if (!isLight && accent.Id == GraphiteAccent)
        {
            Graphite(palette);
        }
        else if (!isLight && accent.SurfaceHue >= 0)
        {
            TintedSurfaces(palette, accent.SurfaceHue, accent.SurfaceSaturation, accent.Color);
        }

        // Dark vega replaces background, navigation, text, telemetry and info colors after the
        // surface stage.
        if (accent.Id == VegaAccent && !isLight)
        {
            SetColor(palette, "AppBackground", Color.FromRgb(16, 18, 24));
            SetColor(palette, "Navigation", Color.FromRgb(16, 18, 24));
            SetColor(palette, "NavigationSurface", Color.FromRgb(16, 18, 24));
            SetColor(palette, "TextPrimary", Color.FromRgb(241, 237, 242));
            SetColor(palette, "InputText", Color.FromRgb(241, 237, 242));
            SetColor(palette, "Telemetry", Color.FromRgb(220, 227, 240));
            SetColor(palette, "Info", Color.FromRgb(112, 220, 228));
        }
        // Light vega uses a darker 181,32,70 instead of 241,107,134.
        RecolorAccent(palette, accent.Id == VegaAccent && isLight ? Color.FromRgb(181, 32, 70) : accent.Color, isLight);
        return palette;
    }

    /// <summary>
    /// Text on the accent turns dark when luminance exceeds 0.42. For vega 241,107,134 luminance is
    /// about 0.539, so the text is Mix toward black by 0.84: 241 + (0 − 241) × 0.84 = 38.56,
    /// rounding to 39, giving 39,17,21.
    /// </summary>
    private static void RecolorAccent(ResourceDictionary palette, Color accent, bool isLight)
    {
        // The dark container blends from the palette's background, so surface overrides must
        // already be applied; a missing or non-Color entry falls back to black.
        var appBackground = palette["AppBackgroundColor"] is Color background ? background : Colors.Black;
        var accentText = Luminance(accent) > 0.42 ? Mix(accent, Colors.Black, 0.84) : Colors.White;
        var container = isLight ? Mix(Colors.White, accent, 0.20) : Mix(appBackground, accent, 0.30);
        var onContainer = isLight ? Mix(accent, Colors.Black, 0.62) : Mix(accent, Colors.White, 0.80);
        SetColor(palette, "Accent", accent);
        SetColor(palette, "AccentHover", Mix(accent, isLight ? Colors.Black : Colors.White, 0.18));
        SetColor(palette, "OnAccent", accentText);
        SetColor(palette, "SelectedChipText", accentText);
        SetColor(palette, "AccentContainer", container);
        SetColor(palette, "ActiveSurface", container);
        SetColor(palette, "OnAccentContainer", onContainer);
    }

    /// <summary>
    /// Surfaces keep the accent's hue and saturation at fixed lightness steps, while primary, input
    /// and chip text use the accent color's own hue. Several brushes share one color key (WellColor
    /// three times, BorderColor twice), so that key is written repeatedly with the same value.
    /// </summary>
    internal static void TintedSurfaces(ResourceDictionary palette, double hue, double saturation, Color accent)
    {
        var accentHue = ToHsl(accent).Hue;
        void Surface(string brush, string color, Color value)
        {
            palette[color] = value;
            var b = new SolidColorBrush(value);
            b.Freeze();
            palette[brush] = b;
        }
        // Example for olive, hue 75 and saturation 0.10: Tone(.151) gives 40,42,35.
        Color Tone(double lightness, double alpha = 1) => FromHsl(hue, saturation, lightness, alpha);

        Surface("AppBackground", "AppBackgroundColor", Tone(.151));
        Surface("NavigationSurface", "NavigationColor", Tone(.151));
        Surface("Surface", "SurfaceColor", Tone(.191));
        Surface("SurfaceElevated", "SurfaceElevatedColor", Tone(.212));
        Surface("AppBorder", "BorderColor", FromHsl(hue, saturation * .55, .298));
        Surface("TextPrimary", "TextPrimaryColor", FromHsl(accentHue, .3, .94));
        Surface("Muted", "TextSecondaryColor", FromHsl(hue, .05, .716));
        Surface("TextTertiary", "TextTertiaryColor", FromHsl(hue, .04, .573));
        Surface("InputSurface", "InputSurfaceColor", Tone(.191));
        Surface("InputText", "InputTextColor", FromHsl(accentHue, .3, .94));
        Surface("HoverSurface", "HoverSurfaceColor", Tone(.231));
        Surface("ChipSurface", "ChipSurfaceColor", Tone(.191));
        Surface("ChipText", "ChipTextColor", FromHsl(accentHue, .3, .94));
        Surface("ChipHover", "ChipHoverColor", Tone(.251));
        Surface("Telemetry", "TelemetryColor", accent);
        Surface("Success", "SuccessColor", Color.FromRgb(184, 210, 188));
        Surface("Danger", "DangerColor", Color.FromRgb(239, 171, 164));
        Surface("Scrim", "ScrimColor", Tone(.060, .72));
        Surface("NotificationSurface", "NotificationColor", Tone(.151, .93));
        Surface("PopupSurface", "PopupSurfaceColor", Tone(.191, .97));
        Surface("WellSurface", "WellColor", Tone(.131));
        Surface("PlotSurface", "WellColor", Tone(.131));
        Surface("ArtPlate", "WellColor", Tone(.131));
        Surface("KnobSurface", "KnobColor", Tone(.251));
        Surface("GlassEdge", "BorderColor", FromHsl(hue, saturation * .55, .298));
    }

    /// <summary>
    /// Converts HSL, with hue in degrees, to RGB: q and p bound each channel and red, green and
    /// blue sample the hue at offsets of +1/3, 0 and −1/3. Saturation 0 makes q equal p equal
    /// lightness, a gray.
    /// </summary>
    private static Color FromHsl(double hue, double saturation, double lightness, double alpha = 1)
    {
        static double Channel(double t, double p, double q)
        {
            // Wraps t into [0, 1), negatives included: −0.125 becomes 0.875.
            t = ((t % 1) + 1) % 1;
            if (t < 1 / 6.0) return p + ((q - p) * 6 * t);
            if (t < 1 / 2.0) return q;
            if (t < 2 / 3.0) return p + ((q - p) * ((2 / 3.0) - t) * 6);
            return p;
        }
        // Clamping before scaling keeps every channel within a byte.
        static byte B(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
        var h = hue / 360;
        var q = lightness < 0.5 ? lightness * (1 + saturation) : lightness + saturation - (lightness * saturation);
        var p = 2 * lightness - q;
        return Color.FromArgb(B(alpha), B(Channel(h + 1 / 3.0, p, q)), B(Channel(h, p, q)), B(Channel(h - 1 / 3.0, p, q)));
    }

    /// <summary>
    /// Returns hue in degrees, 0 for grays. The +6 moves a red-dominant negative result into
    /// 300–360: garnet 226,135,143 gives (0.529 − 0.561) / 0.357 + 6 ≈ 5.91, about 355°.
    /// </summary>
    private static (double Hue, double Saturation, double Lightness) ToHsl(Color color)
    {
        var r = color.R / 255.0; var g = color.G / 255.0; var b = color.B / 255.0;
        var max = Math.Max(r, Math.Max(g, b)); var min = Math.Min(r, Math.Min(g, b));
        var l = (max + min) / 2;
        if (max == min) return (0, 0, l);
        var d = max - min;
        var s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        var h = max == r ? ((g - b) / d) + (g < b ? 6 : 0) : max == g ? ((b - r) / d) + 2 : ((r - g) / d) + 4;
        return (h * 60, s, l);
    }

    /// <summary>
    /// Dark graphite uses fixed RGB values instead of derived tints.
    /// </summary>
    private static void Graphite(ResourceDictionary palette)
    {
        void Set(string brush, string color, Color value)
        {
            palette[color] = value;
            var solid = new SolidColorBrush(value);
            solid.Freeze();
            palette[brush] = solid;
        }

        Set("AppBackground", "AppBackgroundColor", Color.FromRgb(35, 38, 42));
        Set("NavigationSurface", "NavigationColor", Color.FromRgb(35, 38, 42));
        Set("Surface", "SurfaceColor", Color.FromRgb(44, 48, 53));
        Set("SurfaceElevated", "SurfaceElevatedColor", Color.FromRgb(49, 53, 59));
        Set("AppBorder", "BorderColor", Color.FromRgb(72, 75, 80));
        Set("TextPrimary", "TextPrimaryColor", Color.FromRgb(244, 239, 235));
        Set("Muted", "TextSecondaryColor", Color.FromRgb(180, 181, 186));
        Set("TextTertiary", "TextTertiaryColor", Color.FromRgb(142, 144, 150));
        Set("InputSurface", "InputSurfaceColor", Color.FromRgb(44, 48, 53));
        Set("InputText", "InputTextColor", Color.FromRgb(244, 239, 235));
        Set("HoverSurface", "HoverSurfaceColor", Color.FromRgb(54, 58, 64));
        Set("ChipSurface", "ChipSurfaceColor", Color.FromRgb(44, 48, 53));
        Set("ChipText", "ChipTextColor", Color.FromRgb(244, 239, 235));
        Set("ChipHover", "ChipHoverColor", Color.FromRgb(58, 62, 68));
        Set("Telemetry", "TelemetryColor", Color.FromRgb(233, 171, 122));
        Set("Success", "SuccessColor", Color.FromRgb(184, 210, 188));
        Set("Danger", "DangerColor", Color.FromRgb(239, 171, 164));
        Set("Scrim", "ScrimColor", Color.FromArgb(184, 13, 15, 18));
        Set("NotificationSurface", "NotificationColor", Color.FromArgb(237, 35, 38, 42));
        Set("PopupSurface", "PopupSurfaceColor", Color.FromArgb(247, 44, 48, 53));
        Set("WellSurface", "WellColor", Color.FromRgb(31, 34, 38));
        Set("PlotSurface", "WellColor", Color.FromRgb(31, 34, 38));
        Set("ArtPlate", "WellColor", Color.FromRgb(31, 34, 38));
        Set("KnobSurface", "KnobColor", Color.FromRgb(58, 62, 68));
        Set("GlassEdge", "BorderColor", Color.FromRgb(72, 75, 80));
    }

    /// <summary>
    /// Rec. 709 weights applied directly to the byte values without linearization, giving 0 to 1.
    /// </summary>
    private static double Luminance(Color color)
    {
        return ((0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B)) / 255.0;
    }

    /// <summary>
    /// The convention is key plus "Color" for the Color and the bare key for a frozen brush;
    /// TintedSurfaces and Graphite pass explicit pairs because names like Muted and
    /// TextSecondaryColor break it.
    /// </summary>
    private static void SetColor(ResourceDictionary palette, string key, Color color)
    {
        palette[key + "Color"] = color;
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        palette[key] = brush;
    }

    /// <summary>
    /// Linear blend per channel: amount 0 returns from, 1 returns to. The result is opaque because
    /// FromRgb drops alpha.
    /// </summary>
    private static Color Mix(Color from, Color to, double amount)
    {
        return Color.FromRgb(
            (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
            (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
            (byte)Math.Round(from.B + ((to.B - from.B) * amount)));
    }
}
