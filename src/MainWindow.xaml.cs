using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController;

public partial class MainWindow : Window
{
    private readonly AppearanceService _appearance;
    private readonly LicenseManager _license;
    private readonly IReadOnlyDictionary<string, object> _pages;
    private readonly AccessExpiryTracker _expiry = new();
    // Ticks often enough for the shortest warning threshold (10 seconds).
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(5) };
    // Kept so a language switch renders the shown expiry notice again.
    private int _noticeSeconds;

    public MainWindow(AppearanceService appearance, LicenseManager license, IReadOnlyDictionary<string, object> pages)
    {
        InitializeComponent();
        _appearance = appearance;
        _license = license;
        _pages = pages;
        ShowAccents();
        LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            ShowAccents();
            if (ExpiryNotice.Visibility == Visibility.Visible) ShowExpiryNotice(_noticeSeconds);
        };
        _clock.Tick += (_, _) => ObserveExpiry();
        _clock.Start();
        Navigation.SelectedIndex = 0;
        Closed += (_, _) => Application.Current.Shutdown();
    }

    public sealed record AccentChoice(string Id, Brush Swatch, string Name);

    public void Navigate(string page) =>
        Navigation.SelectedItem = Navigation.Items.OfType<ListBoxItem>().First(item => (string)item.Tag == page);

    private void OnNavigate(object sender, SelectionChangedEventArgs e) =>
        PageHost.Page = Navigation.SelectedItem is ListBoxItem { Tag: string key } ? _pages[key] : null;

    private void OnToggleTheme(object sender, RoutedEventArgs e) => _appearance.ToggleTheme();

    private void OnToggleLanguage(object sender, RoutedEventArgs e) => _appearance.ToggleLanguage();

    private void OnAccentChosen(object sender, SelectionChangedEventArgs e)
    {
        if (Accents.SelectedItem is AccentChoice choice && choice.Id != _appearance.CurrentAccent) _appearance.ApplyAccent(choice.Id);
    }

    // Rebuilt on a language switch so each accent shows its localized name.
    private void ShowAccents()
    {
        var choices = AppearanceService.Accents.Select(a => new AccentChoice(a.Id, a.Swatch, _appearance.Text(a.NameKey))).ToList();
        Accents.ItemsSource = choices;
        Accents.SelectedItem = choices.First(c => c.Id == _appearance.CurrentAccent);
    }

    private void ObserveExpiry()
    {
        var seconds = _license.IsActive && _license.RuntimeExpiresAt is { } until ? (long)(until - ServerClock.UtcNow).TotalSeconds : (long?)null;
        // A renewal or sign-out takes an earlier warning away.
        if (seconds is null || seconds > AccessExpiryTracker.Thresholds[0]) ExpiryNotice.Visibility = Visibility.Collapsed;
        if (seconds is null || _expiry.Observe(_license.LicenseKey, seconds.Value) is null) return;
        // The time really left, not the threshold that was crossed; at or past expiry it is 0.
        ShowExpiryNotice((int)Math.Max(seconds.Value, 0));
    }

    private void ShowExpiryNotice(int left)
    {
        _noticeSeconds = left;
        var english = LocalizationService.Instance.IsEnglish;
        ExpiryNotice.Text = left == 0
            ? english ? "Your access has expired. Renew it on the licence page." : "Доступ закончился. Продлите его на странице лицензии."
            : english ? $"Your access ends in {Remaining(left, english)}." : $"Доступ закончится через {Remaining(left, english)}";
        ExpiryNotice.Visibility = Visibility.Visible;
    }

    public void AttachSupport(ClientAlertService alerts, ReviewViewModel review)
    {
        ReviewCard.DataContext = review;
        // The badge stays until the support page is opened; an answer arriving while it is open needs none.
        alerts.SupportAnswered += (_, _) => SupportBadge.Visibility = OnSupport ? Visibility.Collapsed : Visibility.Visible;
        Navigation.SelectionChanged += (_, _) => { if (OnSupport) SupportBadge.Visibility = Visibility.Collapsed; };
    }

    private bool OnSupport => Navigation.SelectedItem is ListBoxItem { Tag: "support" };

    private static string Remaining(int seconds, bool english) =>
        seconds >= 3600 ? $"{seconds / 3600} {(english ? "h" : "ч.")}"
        : seconds >= 60 ? $"{seconds / 60} {(english ? "min" : "мин.")}"
        : $"{seconds} {(english ? "s" : "сек.")}";
}
