/*
 * Exercises the support chat view model against FakeApi, whose On table sets replies per method
 * and whose Calls list records each call with its arguments. The constructor swaps
 * SupportImageCodec.Reencode for a pass-through, so attached files become drafts without WPF, and
 * Dispose puts the WPF reencoder back. Tests cover ticket creation and replies, selection after a
 * refresh, polling after dispose, attach limits, the codec checks and the alert service's
 * detection of new answers.
 */
using System.IO;
using PubgRecoilController.Interfaces;
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class SupportTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so recorded calls and replies never carry from one
    /// test to the next.
    /// </summary>
    private readonly FakeApi _api = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("pubgrc-support").FullName;

    // WPF decoding cannot run here; the rules around it do.
    public SupportTests() => SupportImageCodec.Reencode = (bytes, name) => new SupportImageDraft(bytes, name, []);
    public void Dispose() => SupportImageCodec.Reencode = SupportImageWpf.Reencode;

    /// <summary>
    /// Builds the model with its account and review companions on the same fake API and license;
    /// without an argument the license comes from TestLicense.Create, and tests that load a ticket
    /// list pass an active one.
    /// </summary>
    private SupportViewModel Support(LicenseManager? license = null)
    {
        license ??= TestLicense.Create(_api).License;
        return new(_api, license, new ClientAlertService(), new AccountViewModel(_api, license), new ReviewViewModel(_api, license, new ClientSettingsService(_folder)));
    }

    /// <summary>
    /// The subject is "T" plus the id; the default "open" status is what makes replies and the
    /// first-open selection apply.
    /// </summary>
    private static SupportTicketDto Ticket(long id, string status = "open", params SupportMessageDto[] messages) =>
        new(id, $"T{id}", status, DateTimeOffset.UtcNow, messages);

    /// <summary>
    /// An answer whose id is the minute and whose time is that many minutes after the Unix epoch;
    /// the true flag is what the alert service treats as an answer, while the false message in the
    /// alert test raises nothing.
    /// </summary>
    private static SupportMessageDto Answer(int minute) => new(minute, true, "ok", [], DateTimeOffset.UnixEpoch.AddMinutes(minute));

    /// <summary>
    /// Writes a nine-byte file under the given name; since Reencode is stubbed, the bytes only need
    /// to pass the codec's own file checks.
    /// </summary>
    private string Png(string name = "a.png")
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 1]);
        return path;
    }

    [Fact]
    public async Task CreateSendsTrimmedTicketAndClearsDraft()
    {
        var support = Support();
        // A null reply counts as success for this call.
        _api.On[nameof(IApiClient.CreateSupportTicketWithImagesAsync)] = _ => null;
        support.BeginTicketCommand.Execute(null);
        support.AttachFiles([Png()]);
        (support.Subject, support.Message) = (" Lag ", " It stutters ");
        // Subject and message arrive trimmed, the one attached file is uploaded, and success
        // clears the draft and opens the chat.
        await support.CreateTicketCommand.ExecuteAsync(null);
        var args = _api.Calls.Single(c => c.Name == nameof(IApiClient.CreateSupportTicketWithImagesAsync)).Args;
        Assert.Equal(("Lag", "It stutters"), ((string)args[0]!, (string)args[1]!));
        Assert.Single((SupportImageUpload[])args[2]!);
        Assert.Equal(("", "", 0, true), (support.Subject, support.Message, support.PendingImages.Count, support.IsChatOpen));
    }

    [Fact]
    public async Task CreateNeedsSubjectAndKeepsDraftOnFailure()
    {
        var support = Support();
        support.Message = "text";
        // With no subject the command returns before any API call.
        await support.CreateTicketCommand.ExecuteAsync(null);
        Assert.Empty(_api.Calls);

        support.Subject = "Lag";
        // Adding a draft straight to the list skips the codec.
        support.PendingImages.Add(new SupportImageDraft([1], "a.png", []));
        await support.CreateTicketCommand.ExecuteAsync(null); // FakeApi answers 404
        Assert.Equal(("Lag", "text", 1, "Not found"), (support.Subject, support.Message, support.PendingImages.Count, support.Status));
    }

    [Fact]
    public async Task ReplyIsSentOnOpenTicketAndRefusedOnClosedTicket()
    {
        var support = Support();
        _api.On[nameof(IApiClient.ReplySupportTicketWithImagesAsync)] = _ => null;
        // Selecting an open ticket lets a reply go out with its id and the trimmed text.
        support.SelectTicketCommand.Execute(Ticket(1));
        support.AttachFiles([Png()]);
        support.Reply = " hello ";
        await support.SendReplyCommand.ExecuteAsync(null);
        var args = _api.Calls.Single(c => c.Name == nameof(IApiClient.ReplySupportTicketWithImagesAsync)).Args;
        Assert.Equal((1L, "hello"), ((long)args[0]!, (string)args[1]!));
        Assert.Single((SupportImageUpload[])args[2]!);
        Assert.Equal(("", 0), (support.Reply, support.PendingImages.Count));

        // A closed ticket refuses the reply, so the call count stays at one.
        support.SelectTicketCommand.Execute(Ticket(2, "closed"));
        support.Reply = "hello";
        await support.SendReplyCommand.ExecuteAsync(null);
        Assert.Equal(1, _api.Count(nameof(IApiClient.ReplySupportTicketWithImagesAsync)));
    }

    [Fact]
    public async Task RefreshKeepsSelectionById()
    {
        var support = Support(await TestLicense.ActiveAsync(_api));
        IReadOnlyList<SupportTicketDto> tickets = [Ticket(1, "closed"), Ticket(2), Ticket(3)];
        // Each refresh returns copies made with "with", so the selection has to be matched by Id,
        // not by reference.
        _api.On[nameof(IApiClient.GetSupportTicketsAsync)] = _ => tickets.Select(t => t with { }).ToList();
        await support.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(2, support.SelectedTicket!.Id); // first open ticket
        // Tickets[2] is the ticket with id 3, in list order.
        support.SelectTicketCommand.Execute(support.Tickets[2]);
        await support.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(3, support.SelectedTicket!.Id);
        // With ticket 3 gone, the refresh falls back to the first ticket even though it is closed.
        tickets = [Ticket(1, "closed"), Ticket(2)];
        await support.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(1, support.SelectedTicket!.Id); // gone: the first ticket
    }

    [Fact]
    public async Task NewTicketOpensInTheChatOverAnEarlierSelection()
    {
        var support = Support(await TestLicense.ActiveAsync(_api));
        var tickets = new List<SupportTicketDto> { Ticket(1), Ticket(2) };
        _api.On[nameof(IApiClient.GetSupportTicketsAsync)] = _ => tickets.ToList();
        // Creation appends ticket 3, so the refresh that follows can find and select it.
        _api.On[nameof(IApiClient.CreateSupportTicketWithImagesAsync)] = _ => { tickets.Add(Ticket(3)); return null; };
        await support.RefreshCommand.ExecuteAsync(null);
        support.SelectTicketCommand.Execute(support.Tickets[1]);
        support.BeginTicketCommand.Execute(null);
        (support.Subject, support.Message) = ("Lag", "It stutters");
        // The new ticket replaces the earlier selection of ticket 2 and the chat opens on it.
        await support.CreateTicketCommand.ExecuteAsync(null);
        Assert.Equal((3L, true), (support.SelectedTicket!.Id, support.IsChatOpen));
    }

    [Fact]
    public async Task DisposeDuringTheFirstLoadStartsNoPoll()
    {
        var support = Support(await TestLicense.ActiveAsync(_api));
        // Disposing inside the first fetch makes InitializeAsync resume on a disposed model;
        // reflection reads the private field to show that no poll cancellation source was made.
        _api.On[nameof(IApiClient.GetSupportTicketsAsync)] = _ => { support.Dispose(); return new List<SupportTicketDto>(); };
        await support.InitializeAsync();
        var poll = typeof(SupportViewModel).GetField("_pollCancellation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.Null(poll.GetValue(support));
    }

    [Fact]
    public void AttachLimitsLeaveDraftsUnchanged()
    {
        var support = Support();
        support.BeginTicketCommand.Execute(null);
        // With nine drafts present, attaching two more files leaves nine, so neither file is
        // added.
        for (var i = 0; i < 9; i++) support.PendingImages.Add(new SupportImageDraft([1], "a.png", []));
        support.AttachFiles([Png("b.png"), Png("c.png")]);
        Assert.Equal(9, support.PendingImages.Count);

        // The nine drafts now total 20 MiB minus one byte (eight one-byte drafts plus 20 MiB minus
        // 9), so the nine-byte file would pass 20 MiB; the list stays as it was and the status
        // names the limit.
        support.PendingImages.Add(new SupportImageDraft(new byte[20 * 1024 * 1024 - 9], "big.png", []));
        support.PendingImages.RemoveAt(0);
        var before = support.PendingImages.ToList();
        support.AttachFiles([Png()]);
        Assert.Equal(before, support.PendingImages);
        Assert.Contains("20", support.Status);
    }

    [Fact]
    public void CodecRefusesWhatIsNotASmallImage()
    {
        // A .gif path fails with NotSupportedException although no such file exists, so the
        // extension is checked before the file is read.
        Assert.Throws<NotSupportedException>(() => SupportImageCodec.ReadDraft(Path.Combine(_folder, "a.gif")));
        var text = Path.Combine(_folder, "fake.png");
        File.WriteAllText(text, "not a picture");
        Assert.Throws<InvalidDataException>(() => SupportImageCodec.ReadDraft(text));
        var big = Path.Combine(_folder, "big.jpg");
        // SetLength makes the file one byte over MaxFileBytes, so it is refused on size alone.
        using (var file = File.Create(big)) file.SetLength(SupportImageCodec.MaxFileBytes + 1);
        Assert.Throws<InvalidDataException>(() => SupportImageCodec.ReadDraft(big));
        // Fit scales down to the limit while keeping the aspect: 3840x2160 halves to 1920x1080,
        // smaller images keep their size, and a 10000-pixel square is refused instead of scaled.
        Assert.Equal((1920, 1080), SupportImageCodec.Fit(3840, 2160, 1920));
        Assert.Equal((800, 600), SupportImageCodec.Fit(800, 600, 1920));
        Assert.Throws<InvalidDataException>(() => SupportImageCodec.Fit(10_000, 10_000, 1920));
    }

    [Fact]
    public void AlertRaisedOnlyForNewSupportAnswers()
    {
        var alerts = new ClientAlertService();
        var raised = 0;
        alerts.SupportAnswered += (_, _) => raised++;
        alerts.NoteSupport([Ticket(1, "open", Answer(1))]); // first load is the baseline
        // Only the user's own message is new, so nothing is raised.
        alerts.NoteSupport([Ticket(1, "open", Answer(1), new SupportMessageDto(9, false, "me", [], DateTimeOffset.UnixEpoch.AddMinutes(5)))]);
        Assert.Equal(0, raised);
        // A newer answer on a known ticket raises once, and a new ticket that already has an
        // answer raises again, giving two.
        alerts.NoteSupport([Ticket(1, "open", Answer(1), Answer(6))]);
        alerts.NoteSupport([Ticket(1, "open", Answer(1), Answer(6)), Ticket(2, "open", Answer(2))]);
        Assert.Equal(2, raised);
    }
}
