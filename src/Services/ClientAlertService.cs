using PubgRecoilController.Models;

namespace PubgRecoilController.Services;

/// <summary>
/// Notices new answers from support between ticket loads and tells the main window, which marks
/// the support entry.
/// </summary>
public sealed class ClientAlertService
{
    // Per ticket, the time of the newest support message already seen; null until the first load.
    private Dictionary<long, DateTimeOffset>? _seen;

    public event EventHandler? SupportAnswered;

    public void NoteSupport(IReadOnlyList<SupportTicketDto> tickets)
    {
        var newest = new Dictionary<long, DateTimeOffset>();
        foreach (var ticket in tickets)
        {
            var answers = ticket.Messages.Where(m => m.FromSupport).Select(m => m.CreatedAt).ToList();
            if (answers.Count > 0) newest[ticket.Id] = answers.Max();
        }

        // The first load only sets the baseline: it happens when the support page is first shown,
        // so the user is looking at those answers already. A ticket seen for the first time later
        // counts as new when it carries an answer.
        var answered = _seen is { } seen &&
                       newest.Any(pair => !seen.TryGetValue(pair.Key, out var at) || pair.Value > at);
        _seen = newest;
        if (answered) SupportAnswered?.Invoke(this, EventArgs.Empty);
    }
}
