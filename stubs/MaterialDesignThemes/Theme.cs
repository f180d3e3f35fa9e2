// Stand-in for the MaterialDesignThemes package (not served by NuGet here), with only the members the program calls.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme { Inherit, Light, Dark }

public sealed class Theme
{
    public BaseTheme BaseTheme { get; set; } = BaseTheme.Inherit;
    public Color PrimaryColor { get; set; } = PaletteHelper.DefaultPrimary;
}

public static class ThemeExtensions
{
    public static void SetBaseTheme(this Theme theme, BaseTheme baseTheme) => theme.BaseTheme = baseTheme;

    public static void SetPrimaryColor(this Theme theme, Color primaryColor) => theme.PrimaryColor = primaryColor;
}
