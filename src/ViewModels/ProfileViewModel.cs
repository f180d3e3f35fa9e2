using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

public partial class ProfileViewModel : ObservableObject
{
    public const string Overview = "overview";
    public const string Rank = "rank";
    public const string AwardsSection = "awards";
    public const string Connections = "connections";

    [ObservableProperty] private bool _isRefreshing;
    /// <summary>
    /// ShowConnections is raised here too, so a two-way toggle bound to it follows tab changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverview), nameof(IsRank), nameof(IsAwards), nameof(IsConnections), nameof(ShowConnections))]
    private string _section = Overview;

    public ProfileViewModel(AccountViewModel account, LicenseViewModel license, AwardsViewModel awards)
    {
        Account = account;
        License = license;
        Awards = awards;
    }

    public AccountViewModel Account { get; }
    public LicenseViewModel License { get; }
    public AwardsViewModel Awards { get; }

    public bool IsOverview => Section == Overview;
    public bool IsRank => Section == Rank;
    public bool IsAwards => Section == AwardsSection;
    public bool IsConnections => Section == Connections;

    /// <summary>Shows or hides the list of connections.</summary>
    public bool ShowConnections
    {
        get => IsConnections;
        // True always selects Connections. False returns to Overview only when Connections is open
        // and otherwise leaves the section unchanged.
        set => Section = value ? Connections : IsConnections ? Overview : Section;
    }

    [RelayCommand]
    private void SelectSection(string? section)
        => Section = section is Rank or AwardsSection or Connections ? section : Overview;

    public string OverviewTitle => T("Overview", "Обзор");
    public string RankTitle => T("Rank and level", "Звание и уровень");
    public string AwardsTabTitle => T("Awards", "Награды");

    public string Title => T("My profile", "Мой профиль");
    public string Subtitle => T(
        "Your account, access and achievements — without leaving the application.",
        "Ваш аккаунт, доступ и достижения — не выходя из приложения.");
    public string SubscriptionTitle => T("Subscription", "Подписка");
    public string BalanceTitle => T("Wallet balance", "Баланс кошелька");
    public string AwardsTitle => T("Rank and awards", "Звание и награды");
    public string ConnectionsTitle => T("Connections and devices", "Подключения и устройства");
    public string TopUpText => T("Top up / renew", "Пополнить / продлить");
    public string WebsiteText => T("Open cabinet on the website", "Открыть личный кабинет на сайте");
    public string RefreshText => T("Refresh", "Обновить");
    public string AwardsUnavailableText => T("Awards have not loaded yet. Press Refresh to try again.",
        "Награды пока не загрузились. Нажмите «Обновить», чтобы повторить загрузку.");

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A second call during a refresh returns at once without waiting for the first one.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            License.RefreshState(true);
            // Account and awards load in parallel. If either fails, WhenAll rethrows after both
            // finish.
            await Task.WhenAll(Account.RefreshAsync(), Awards.LoadAsync());
        }
        finally
        {
            // Runs even on failure, so the guard never stays stuck.
            IsRefreshing = false;
        }
    }

    public void RefreshLocalization()
    {
        // Every caption built with T must be listed here, or it keeps the old language after a
        // switch.
        foreach (var p in new[]
        {
            nameof(Title), nameof(Subtitle), nameof(SubscriptionTitle), nameof(BalanceTitle),
            nameof(AwardsTitle), nameof(ConnectionsTitle), nameof(TopUpText), nameof(WebsiteText),
            nameof(RefreshText), nameof(AwardsUnavailableText),
            nameof(OverviewTitle), nameof(RankTitle), nameof(AwardsTabTitle)
        })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// The language is read on every get, so captions change only when a change notification makes
    /// bindings read them again.
    /// </summary>
    private static string T(string en, string ru) => LocalizationService.Instance.IsEnglish ? en : ru;
}
