/*
 * Drives the screen shown while the license server is unavailable or in maintenance. A one-second
 * dispatcher timer counts down and then calls the retry command, which the user can also run by
 * hand. Refresh rebuilds the shown texts from the license manager's state, and RestartCountdown
 * resets the counter. A retry that connects, or that needs activation, stops the timer and raises
 * Connected or ActivationRequired; any other outcome refreshes the texts and starts the countdown
 * again.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

public sealed partial class ServerStatusViewModel : ObservableObject, IDisposable
{
    private const int UnavailableRetrySeconds = 30;
    private readonly LicenseManager _license;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _secondsUntilRetry;

    [ObservableProperty] private bool _isMaintenance;
    [ObservableProperty] private string _heading = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _serverMessage = string.Empty;
    [ObservableProperty] private string _endsAtText = string.Empty;
    [ObservableProperty] private string _attemptText = string.Empty;
    [ObservableProperty] private bool _isRetrying;

    public ServerStatusViewModel(LicenseManager license, bool isStartup)
    {
        _license = license;
        IsStartup = isStartup;
        _timer.Tick += OnTick;
        Refresh();
        RestartCountdown();
        _timer.Start();
    }

    public event EventHandler? Connected;
    public event EventHandler? ActivationRequired;

    public bool IsStartup { get; }
    public string DismissLabel => T(IsStartup ? "ServerStatus.Exit" : "ServerStatus.Hide");

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync()
    {
        IsRetrying = true;
        AttemptText = T("ServerStatus.Connecting");
        RetryCommand.NotifyCanExecuteChanged();
        try
        {
            var connected = await _license.TryRestoreAsync();
            // A pending two-factor prompt counts as reaching the server, so it also leaves this
            // screen.
            if (connected || _license.LastRestoreOutcome == LicenseRestoreOutcome.TwoFactorRequired)
            {
                _timer.Stop();
                Connected?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (_license.LastRestoreOutcome is LicenseRestoreOutcome.NoLicense or LicenseRestoreOutcome.ActivationNeeded)
            {
                _timer.Stop();
                ActivationRequired?.Invoke(this, EventArgs.Empty);
                return;
            }
        }
        finally
        {
            // Runs even if TryRestoreAsync throws, so the command is enabled again.
            IsRetrying = false;
            RetryCommand.NotifyCanExecuteChanged();
        }

        // Reached only when the attempt neither connected nor needs activation.
        Refresh();
        RestartCountdown();
    }

    private bool CanRetry() => !IsRetrying;

    public void RefreshLocalization()
    {
        Refresh();
        OnPropertyChanged(nameof(DismissLabel));
        UpdateAttemptText();
    }

    private void Refresh()
    {
        // Maintenance details are used only while the connection state is Maintenance.
        var maintenance = _license.ConnectionState == ServerConnectionState.Maintenance ? _license.Maintenance : null;
        IsMaintenance = maintenance is not null;
        Heading = T(IsMaintenance ? "ServerStatus.MaintenanceHeading" : "ServerStatus.UnavailableHeading");
        Description = T(IsMaintenance
            ? "ServerStatus.MaintenanceText"
            : _license.IsSecureConnectionFailure ? "ServerStatus.SecureConnectionText" : "ServerStatus.UnavailableText");
        ServerMessage = maintenance?.Message ?? string.Empty;
        EndsAtText = maintenance?.EndsAt is { } endsAt
            ? T("ServerStatus.EndsAt", endsAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"))
            : string.Empty;
    }

    private void RestartCountdown()
    {
        // The server's retry hint wins if present. Otherwise the counter starts at 30, so the
        // retry fires on the 30th one-second tick.
        _secondsUntilRetry = _license.Maintenance?.RetryAfterSeconds ?? UnavailableRetrySeconds;
        UpdateAttemptText();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        // Ticks during a running retry are skipped, so the counter holds and RetryAsync never
        // overlaps itself.
        if (IsRetrying) return;
        _secondsUntilRetry--;
        if (_secondsUntilRetry > 0)
        {
            UpdateAttemptText();
            return;
        }

        // Reached when the counter hits 0. Retry restarts the countdown itself unless it leaves
        // this screen.
        await RetryAsync();
    }

    private void UpdateAttemptText()
    {
        // While retrying, the connecting message stays. Math.Max keeps the shown seconds from
        // going below zero.
        if (!IsRetrying)
            AttemptText = T("ServerStatus.NextAttempt", Math.Max(0, _secondsUntilRetry));
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
    }

    private static string T(string key, params object[] args) =>
        LocalizationService.Instance.Text(key, args);
}
