/*
 * Backs a support screen where a licensed user lists tickets, opens one as a chat, starts a new
 * ticket and attaches images before sending. Ticket data comes from the API through
 * RefreshTicketsAsync, which is reused by the first load in InitializeAsync, by the send commands
 * and by a 20-second polling loop. Each refresh replaces Tickets and picks a selection again.
 * Pending images are shared by the create and reply paths, checked against count and size limits
 * when added, and turned into Base64 only when a message is sent. IsBusy blocks most commands
 * while a send is in flight, and Dispose stops polling.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

public partial class SupportViewModel : ObservableObject, IDisposable
{
    private readonly IApiClient _api;
    private readonly LicenseManager _license;
    private readonly ClientAlertService _alerts;

    [ObservableProperty] private ObservableCollection<SupportTicketDto> _tickets;
    /// <summary>
    /// A change to this or to any of the three flags below raises a change for CanAttachImages,
    /// because that computed property reads all four.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAttachImages))] private SupportTicketDto? _selectedTicket;
    [ObservableProperty] private string _subject;
    [ObservableProperty] private string _message;
    [ObservableProperty] private string _reply;
    [ObservableProperty] private string _status;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAttachImages))] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAttachImages))] private bool _isCreatingTicket;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAttachImages))] private bool _isChatOpen;

    public SupportViewModel(
        IApiClient api,
        LicenseManager license,
        ClientAlertService alerts,
        AccountViewModel account,
        ReviewViewModel review)
    {
        _api = api;
        _license = license;
        _alerts = alerts;
        Review = review;
        Account = account;
        _tickets = [];
        _subject = string.Empty;
        _message = string.Empty;
        _reply = string.Empty;
        _status = T("You can contact support here.", "Здесь можно написать в поддержку.");
        PendingImages = [];
    }

    public ReviewViewModel Review { get; }
    public AccountViewModel Account { get; }
    /// <summary>
    /// Example: when not busy, with a chat open on a ticket whose status is "open", this is true.
    /// While busy, it is false whatever else is set.
    /// </summary>
    public bool CanAttachImages => !IsBusy && (IsCreatingTicket || (IsChatOpen && SelectedTicket is not null && SelectedTicket.Status != "closed"));
    public ObservableCollection<SupportImageDraft> PendingImages { get; }

    /// <summary>
    /// Passes the caller's token straight to the API client; nothing here caches the bytes.
    /// </summary>
    public Task<byte[]> ReadImageAsync(string url, CancellationToken token) => _api.GetSupportImageAsync(url, token);

    /// <summary>
    /// The polling loop's token source, owned here: InitializeAsync replaces it, and Dispose
    /// cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _pollCancellation;
    private bool _disposed;

    public async Task InitializeAsync()
    {
        // Without an active license, no load and no polling start, and Status explains why.
        if (!_license.IsActive)
        {
            Status = T("Activate a license to access support.", "Активируйте лицензию, чтобы открыть поддержку.");
            return;
        }

        await RefreshTicketsAsync();
        // Disposed while the first load was awaited: no loop may start after Dispose.
        if (_disposed) return;
        // Cancelling any earlier source first means that calling InitializeAsync again leaves a
        // single loop running.
        _pollCancellation?.Cancel();
        _pollCancellation?.Dispose();
        _pollCancellation = new();
        _ = PollAsync(_pollCancellation.Token);
    }

    /// <summary>
    /// Rebuilds the status text in the current language from the ticket count alone, so an error
    /// message shown in Status is replaced.
    /// </summary>
    public void RefreshLocalization()
        => Status = Tickets.Count == 0
            ? T("There are no tickets yet.", "Открытых обращений пока нет.")
            : LocalizationService.Instance.IsEnglish
                ? $"Tickets: {Tickets.Count}"
                : $"Обращений: {Tickets.Count}";

    [RelayCommand]
    private Task RefreshAsync() => RefreshTicketsAsync();

    private async Task RefreshTicketsAsync()
    {
        if (!_license.IsActive)
        {
            return;
        }

        try
        {
            // The request uses no token, so Dispose does not abort a refresh that is already
            // running.
            var items = await _api.GetSupportTicketsAsync(CancellationToken.None);
            _alerts.NoteSupport(items);
            // The whole collection is replaced, so the view sees one Tickets change rather than
            // changes to single items.
            Tickets = new(items);
            // Keeps the earlier selection by Id, pointing it at the fresh instance, or falls back
            // to the first ticket. With nothing selected, the first ticket not "closed" is
            // preferred. Example: for [A closed, B open] with no selection, B is picked.
            SelectedTicket = SelectedTicket is not null
                ? Tickets.FirstOrDefault(x => x.Id == SelectedTicket.Id) ?? Tickets.FirstOrDefault()
                : Tickets.FirstOrDefault(x => x.Status != "closed") ?? Tickets.FirstOrDefault();
            Status = Tickets.Count == 0
                ? T("There are no tickets yet.", "Открытых обращений пока нет.")
                : LocalizationService.Instance.IsEnglish
                    ? $"Tickets: {Tickets.Count}"
                    : $"Обращений: {Tickets.Count}";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // On failure the previous list and selection stay as they were; only Status changes.
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CreateTicketAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // A subject is required, along with either message text or at least one image.
        if (string.IsNullOrWhiteSpace(Subject) ||
            (string.IsNullOrWhiteSpace(Message) && PendingImages.Count == 0))
        {
            Status = T(
                "Enter a subject and a message or image.",
                "Укажите тему и добавьте сообщение или изображение.");
            return;
        }

        IsBusy = true;
        // The API does not return the new ticket; it is the one missing from the list held now.
        var known = Tickets.Select(ticket => ticket.Id).ToHashSet();
        try
        {
            // ImageUploads encodes the pending drafts at the moment of this call.
            await _api.CreateSupportTicketWithImagesAsync(Subject.Trim(), Message.Trim(), ImageUploads());
            // Inputs are cleared only after the API accepts the ticket, so a failed send leaves
            // the drafts in place for a retry.
            Message = string.Empty;
            Subject = string.Empty;
            PendingImages.Clear();
            IsCreatingTicket = false;
            IsChatOpen = true;
            await RefreshTicketsAsync();
            // Example: known holds {1, 2} and the refresh returns {1, 2, 3}, so ticket 3 is
            // selected. If no new Id appears, the selection made by the refresh stays.
            SelectedTicket = Tickets.FirstOrDefault(ticket => !known.Contains(ticket.Id)) ?? SelectedTicket;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendReplyAsync()
    {
        // A reply needs a selected ticket that is not closed, in any letter case, plus text or
        // images.
        if (IsBusy || SelectedTicket is null ||
            SelectedTicket.Status.Equals("closed", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrWhiteSpace(Reply) && PendingImages.Count == 0))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _api.ReplySupportTicketWithImagesAsync(SelectedTicket.Id, Reply.Trim(), ImageUploads());
            Reply = string.Empty;
            PendingImages.Clear();
            await RefreshTicketsAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each draft's raw bytes become one Base64 string, and a new array is built on every call.
    /// </summary>
    private SupportImageUpload[] ImageUploads()
        => PendingImages.Select(image => new SupportImageUpload(Convert.ToBase64String(image.Bytes))).ToArray();

    [RelayCommand]
    private void AttachImages()
    {
        // The file dialog is not shown when attaching is not currently allowed.
        if (!CanAttachImages)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = T("Attach images", "Прикрепить изображения"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        AttachFiles(dialog.FileNames);
    }

    public void AttachFiles(IEnumerable<string> paths)
    {
        AddImages(() =>
        {
            // Taking 11 reads just one more than the limit, which is enough to detect too many
            // files. Example: 3 pending plus 8 chosen gives 11, above 10, so the error comes
            // before any file is read.
            var files = paths.Take(11).ToArray();
            if (files.Length + PendingImages.Count > 10)
            {
                throw new InvalidDataException(T("Up to 10 images per message.", "Не больше 10 изображений в сообщении."));
            }
            return files.Select(SupportImageCodec.ReadDraft).ToArray();
        });
    }

    public void AttachBitmap(BitmapSource bitmap)
        => AddImages(() => [SupportImageCodec.FromBitmap(bitmap, "screenshot.jpg") ]);

    private void AddImages(Func<SupportImageDraft[]> read)
    {
        if (!CanAttachImages)
        {
            return;
        }
        try
        {
            var drafts = read();
            // This check is repeated here so that it also covers the bitmap path.
            if (PendingImages.Count + drafts.Length > 10)
            {
                throw new InvalidDataException(T("Up to 10 images per message.", "Не больше 10 изображений в сообщении."));
            }
            // The limit is 20 × 1024 × 1024 = 20,971,520 raw bytes, counting existing and new
            // drafts together, before Base64 encoding.
            if (PendingImages.Sum(image => image.Bytes.Length) + drafts.Sum(image => image.Bytes.Length) > 20 * 1024 * 1024)
            {
                throw new InvalidDataException(T("Images must total no more than 20 MB.", "Все изображения вместе должны занимать не больше 20 МБ."));
            }
            // Drafts are added only after both checks pass, so a rejected batch adds nothing.
            foreach (var draft in drafts)
            {
                PendingImages.Add(draft);
            }
            Status = T(
                "Images attached. They will be sent with your message.",
                "Изображения прикреплены. Они отправятся вместе с сообщением.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or FileFormatException or ArgumentException or UnauthorizedAccessException)
        {
            // Reading and decoding failures of the listed types are shown in Status; other
            // exception types propagate.
            Status = T(
                "Could not attach the image: ",
                "Не удалось прикрепить изображение: ")
                + ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveImage(SupportImageDraft? image)
    {
        // Removal is ignored while a send is in progress.
        if (!IsBusy && image is not null)
        {
            PendingImages.Remove(image);
        }
    }

    [RelayCommand]
    private void SelectTicket(SupportTicketDto? ticket)
    {
        if (IsBusy)
        {
            return;
        }
        // Switching to a different ticket drops the unsent reply and its images; selecting the
        // same ticket again keeps them.
        if (SelectedTicket?.Id != ticket?.Id)
        {
            Reply = string.Empty;
            PendingImages.Clear();
        }
        SelectedTicket = ticket;
        IsChatOpen = ticket is not null;
        IsCreatingTicket = false;
    }

    [RelayCommand]
    private void BeginTicket()
    {
        if (IsBusy)
        {
            return;
        }
        // A new ticket starts with no images, but Subject and Message keep any earlier text.
        PendingImages.Clear();
        IsCreatingTicket = true;
        IsChatOpen = false;
    }

    [RelayCommand]
    private void BackToTickets()
    {
        // There is no IsBusy check here; only the view flags change, while drafts and the
        // selection stay.
        IsCreatingTicket = false;
        IsChatOpen = false;
    }

    private async Task PollAsync(CancellationToken token)
    {
        // Each refresh is awaited before the next tick is awaited, so a slow refresh never
        // overlaps the next one.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                await RefreshTicketsAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once. The flag it sets is what InitializeAsync checks
        // after its first load.
        if (_disposed) return;
        _disposed = true;
        _pollCancellation?.Cancel();
        _pollCancellation?.Dispose();
        _pollCancellation = null;
    }

    /// <summary>
    /// The language is read at call time, so text built earlier keeps its old language until it is
    /// built again.
    /// </summary>
    private static string T(string english, string russian)
        => LocalizationService.Instance.IsEnglish ? english : russian;
}
