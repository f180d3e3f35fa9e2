/*
 * Fetches the user's awards summary from the API while the license is active and turns it into
 * bindable text, progress values and collections for rank tiles and grouped award tabs. LoadAsync
 * guards the call, and Show then rebuilds every property and collection before restoring the last
 * chosen tab through SelectGroup. Award images load in the background from the image cache and are
 * applied when they arrive, so tiles appear before their pictures. Renew hands a new renewal view
 * model to whoever handles RenewRequested, and OpenProfile launches only absolute https links.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

public sealed partial class AwardsViewModel : ObservableObject
{
    private readonly IApiClient api;
    private readonly AwardImageCache images;
    private readonly LicenseManager license;

    public ObservableCollection<AwardTileViewModel> Ranks { get; } = [];
    public ObservableCollection<AwardGroupViewModel> AwardGroups { get; } = [];
    public ObservableCollection<AwardGroupTab> GroupTabs { get; } = [];
    public ObservableCollection<AwardGroupViewModel> SelectedGroups { get; } = [];
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private bool _isPromo;
    [ObservableProperty] private string _error = string.Empty;
    [ObservableProperty] private string _rankTitle = string.Empty;
    [ObservableProperty] private ImageSource? _rankImage;
    [ObservableProperty] private bool _hasRank;
    [ObservableProperty] private string _paidDaysText = string.Empty;
    [ObservableProperty] private string _levelText = string.Empty;
    [ObservableProperty] private string _xpText = string.Empty;
    [ObservableProperty] private string _todayText = string.Empty;
    [ObservableProperty] private string _nextText = string.Empty;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _discountText = "0%";
    [ObservableProperty] private string _discountBreakdown = string.Empty;
    [ObservableProperty] private string _earnedText = string.Empty;
    [ObservableProperty] private double _overallProgress;
    [ObservableProperty] private string? _profileUrl;
    /// <summary>
    /// Keeps the chosen tab across reloads so Show can select the same group again. A key that no
    /// longer matches falls back to the first group.
    /// </summary>
    private string? _selectedGroupKey;

    public AwardsViewModel(IApiClient api, AwardImageCache images, LicenseManager license)
    {
        this.api = api;
        this.images = images;
        this.license = license;
    }

    public event EventHandler<RenewalViewModel>? RenewRequested;

    /// <summary>
    /// These computed properties have no backing field, so the change hooks below raise their
    /// notifications.
    /// </summary>
    public bool HasProfile => !string.IsNullOrEmpty(ProfileUrl);
    public double ProgressFraction => Progress / 100.0;
    public double OverallFraction => OverallProgress / 100.0;

    partial void OnProgressChanged(double value) => OnPropertyChanged(nameof(ProgressFraction));

    partial void OnOverallProgressChanged(double value) => OnPropertyChanged(nameof(OverallFraction));

    partial void OnProfileUrlChanged(string? value) => OnPropertyChanged(nameof(HasProfile));

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Returns silently when the license is inactive or a load is already running. IsLoading is
        // set before the first await, so repeated command runs cannot overlap.
        if (!license.IsActive || IsLoading) return;
        IsLoading = true;
        Error = string.Empty;
        try
        {
            var summary = await api.GetAwardsAsync();
            Show(summary);
            HasData = true;
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A 404 means the server lacks the awards endpoint and gets a localized message. Other
            // errors show their raw message.
            Error = exception is ApiException { StatusCode: HttpStatusCode.NotFound }
                ? T("Awards.ServerTooOld")
                : exception.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Renew() => RenewRequested?.Invoke(this, new RenewalViewModel(api, license));

    [RelayCommand]
    private void OpenProfile()
    {
        // Rejects empty, relative and non-https values. A Win32Exception from a missing shell
        // handler is swallowed.
        if (string.IsNullOrEmpty(ProfileUrl)
            || !Uri.TryCreate(ProfileUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    [RelayCommand]
    private void SelectGroup(string? key)
    {
        // With no groups at all, the key becomes null, no tab is selected and SelectedGroups stays
        // empty. It never holds more than one group.
        AwardGroupViewModel? group = AwardGroups.FirstOrDefault(item => item.Key == key)
            ?? AwardGroups.FirstOrDefault();
        _selectedGroupKey = group?.Key;

        foreach (AwardGroupTab tab in GroupTabs)
        {
            tab.IsSelected = tab.Key == _selectedGroupKey;
        }

        SelectedGroups.Clear();
        if (group is not null) SelectedGroups.Add(group);
    }

    private void Show(AwardsSummaryDto summary)
    {
        IsPromo = summary.Promo;
        HasRank = summary.Rank is not null;
        RankTitle = summary.Rank?.Title ?? T("Awards.NoRank");
        // Clears the old rank picture first so it cannot linger while the new one loads or if the
        // new one fails.
        RankImage = null;
        if (summary.Rank is AwardDto rank)
            _ = LoadImageAsync(rank.ImagePng, image => RankImage = image);
        LevelInfoDto level = summary.Level;
        LevelText = T("Awards.Level", level.Level);
        // A null NextXp means there is no next level, so the max-level text is used.
        XpText = level.NextXp is int nextXp
            ? T("Awards.Xp", level.Xp.ToString("N0", Culture), nextXp.ToString("N0", Culture))
            : T("Awards.XpMax", level.Xp.ToString("N0", Culture));
        TodayText = T("Awards.Today", level.TodayXp, level.Streak, level.StreakDays)
            + " · " + T("Awards.PaidDays", summary.PaidDays);
        // The fraction is scaled to a percentage, and ProgressFraction divides it back, so 0.35
        // gives Progress 35 and ProgressFraction 0.35.
        Progress = level.Fraction * 100.0;
        PaidDaysText = T("Awards.PaidDays", summary.PaidDays);
        AwardDto? next = summary.NextRank;
        // There are three cases: no next rank and no rank gives a hint, no next rank while holding
        // one means top rank, and otherwise the next rank's requirements are shown.
        NextText = next is null
            ? summary.Rank is null ? T("Awards.NoRankHint") : T("Awards.Top")
            : T("Awards.Next", next.Title, next.Level ?? 0, next.AwardsNeeded ?? 0,
                LeftText(next), AwardFormat.Percent(next.Percent));
        DiscountText = AwardFormat.Percent(summary.Discount.Permanent) + "%";
        DiscountBreakdown = T("Awards.DiscountText", AwardFormat.Percent(summary.Discount.Rank), AwardFormat.Percent(summary.Discount.Cap))
            + (summary.Discount.Legacy > 0 ? Environment.NewLine + T("Awards.Legacy", AwardFormat.Percent(summary.Discount.Legacy)) : string.Empty);
        EarnedText = T("Awards.Earned", summary.EarnedCount, summary.Items.Count)
            + (summary.BonusDaysTotal > 0 ? " · " + T("Awards.BonusDaysTotal", summary.BonusDaysTotal) : string.Empty)
            + (summary.BonusMinorTotal > 0 ? " · " + T("Awards.WalletGot", WalletPresentation.Balance(summary.BonusMinorTotal)) : string.Empty);
        // For example, 6 earned of 24 items gives 25. An empty list yields 0 instead of dividing
        // by zero.
        OverallProgress = summary.Items.Count == 0 ? 0 : summary.EarnedCount * 100.0 / summary.Items.Count;
        ProfileUrl = summary.ProfileUrl;
        Ranks.Clear();
        // Only the tile whose key matches the current rank is marked current. Group tiles below
        // are never marked.
        foreach (AwardDto item in summary.Items.Where(item => item.Group == "rank"))
            Ranks.Add(Tile(item, item.Key == summary.Rank?.Key));
        AwardGroups.Clear();
        GroupTabs.Clear();
        // Tabs follow the fixed order of Groups, and groups with no items get no tab. The rank
        // group is not listed there, so ranks appear only in Ranks.
        foreach (string group in Groups)
        {
            var items = summary.Items.Where(item => item.Group == group).ToList();
            if (items.Count == 0) continue;
            // When the wallet is enabled, every group except rare shows the wallet hint instead of
            // its own.
            string hint = summary.WalletEnabled && group != "rare"
                ? T("Awards.WalletHint") : T("Awards.GroupHint." + group);
            string count = $"{items.Count(item => item.Owned)}/{items.Count}";
            AwardGroups.Add(new AwardGroupViewModel(
                group,
                T("Awards.Group." + group),
                hint,
                count,
                items.Select(item => Tile(item, false)).ToList()));
            GroupTabs.Add(new AwardGroupTab(group, T("Awards.Group." + group), count));
        }
        // Re-applies the saved selection after the tabs are recreated, since the new tab objects
        // start unselected.
        SelectGroup(_selectedGroupKey);
    }

    private AwardTileViewModel Tile(AwardDto item, bool current)
    {
        var tile = new AwardTileViewModel(item, current);
        _ = LoadImageAsync(item.ImagePng, image => tile.Image = image);
        return tile;
    }

    /// <summary>
    /// The callback runs only for a non-null image, so a miss leaves the tile's current image in
    /// place.
    /// </summary>
    private async Task LoadImageAsync(string path, Action<ImageSource?> apply)
    {
        ImageSource? image = await images.GetAsync(path);
        if (image is not null) apply(image);
    }

    private static string T(string key, params object[] args)
        => LocalizationService.Instance.Text(key, args);

    /// <summary>
    /// With LevelsLeft 2 and AwardsLeft 0, only the levels part is kept. With both positive, the
    /// parts are joined by the localized connector, and with neither the result is empty.
    /// </summary>
    private static string LeftText(AwardDto next)
    {
        var parts = new List<string>();
        if (next.LevelsLeft is > 0) parts.Add(T("Awards.LeftLevels", next.LevelsLeft!));
        if (next.AwardsLeft is > 0) parts.Add(T("Awards.LeftAwards", next.AwardsLeft!));
        return string.Join(T("Awards.LeftAnd"), parts);
    }

    /// <summary>
    /// Sets the digit grouping used by the XP numbers in Show.
    /// </summary>
    private static CultureInfo Culture =>
        LocalizationService.Instance.IsEnglish ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Sets the order of the group tabs.
    /// </summary>
    private static readonly string[] Groups = ["achievement", "badge", "season", "secret", "rare"];
}
