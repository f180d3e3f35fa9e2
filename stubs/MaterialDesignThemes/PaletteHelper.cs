// Stand-in for the MaterialDesignThemes package (not served by NuGet here), with only the members the program calls.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Keeps the theme in Application.Current.Resources: the base theme itself, and each colour as
/// "MaterialDesign{name}Color" plus a frozen "MaterialDesign{name}Brush".
/// </summary>
public class PaletteHelper
{
    internal static readonly Color DefaultPrimary = Color.FromRgb(103, 58, 183);
    private const string BaseThemeKey = "MaterialDesignBaseTheme";

    public Theme GetTheme()
    {
        var resources = Application.Current.Resources;
        return new Theme
        {
            BaseTheme = resources[BaseThemeKey] is BaseTheme baseTheme ? baseTheme : BaseTheme.Inherit,
            PrimaryColor = resources["MaterialDesignPrimaryMidColor"] is Color primary ? primary : DefaultPrimary
        };
    }

    public void SetTheme(Theme theme)
    {
        var resources = Application.Current.Resources;
        // Inherit follows the system window colour, which is dark under dark high-contrast schemes.
        var dark = theme.BaseTheme == BaseTheme.Dark
            || (theme.BaseTheme == BaseTheme.Inherit && IsDark(SystemColors.WindowColor));
        resources[BaseThemeKey] = theme.BaseTheme;
        Write(resources, "Paper", dark ? Color.FromRgb(18, 18, 18) : Color.FromRgb(250, 250, 250));
        Write(resources, "Body", dark ? Color.FromRgb(236, 236, 236) : Color.FromRgb(33, 33, 33));
        Write(resources, "PrimaryLight", Mix(theme.PrimaryColor, Colors.White, 0.3));
        Write(resources, "PrimaryMid", theme.PrimaryColor);
        Write(resources, "PrimaryDark", Mix(theme.PrimaryColor, Colors.Black, 0.3));
    }

    private static void Write(ResourceDictionary resources, string name, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        resources[$"MaterialDesign{name}Color"] = color;
        resources[$"MaterialDesign{name}Brush"] = brush;
    }

    private static bool IsDark(Color c) => (0.2126 * c.R) + (0.7152 * c.G) + (0.0722 * c.B) < 128;

    private static Color Mix(Color from, Color to, double amount) => Color.FromArgb(from.A,
        (byte)Math.Round(from.R + ((to.R - from.R) * amount)),
        (byte)Math.Round(from.G + ((to.G - from.G) * amount)),
        (byte)Math.Round(from.B + ((to.B - from.B) * amount)));
}
