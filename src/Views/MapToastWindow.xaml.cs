using System.Windows;
using System.Windows.Controls;
using PubgRecoilController.Services;

namespace PubgRecoilController.Views;

/// <summary>The toast over the game: click-through and never activated, so the game keeps the input.</summary>
public partial class MapToastWindow : Window
{
    public MapToastWindow()
    {
        InitializeComponent();
        OverlayWindowStyle.Apply(this, clickThrough: true);
        // Re-centred whenever the text changes its width.
        SizeChanged += (_, _) => Left = (SystemParameters.WorkArea.Width - ActualWidth) / 2;
        Top = 40;
        // A hidden toast forgets its lines, so a later hint never shows under a stale title.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) return;
            foreach (var line in new[] { Heading, Body, Distance, Footer, HintText }) Set(line, null);
        };
    }

    public void Present(string title, string text, string? distance, string footer)
    {
        Set(Heading, title);
        Set(Body, text);
        Set(Distance, distance);
        Set(Footer, footer);
        if (!IsVisible) Show();
    }

    public void PresentHint(string hint)
    {
        Set(HintText, hint);
        if (!IsVisible) Show();
    }

    private static void Set(TextBlock line, string? text)
    {
        line.Text = text ?? string.Empty;
        line.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
