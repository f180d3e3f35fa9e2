namespace PubgRecoilController.Utils;

/// <summary>
/// The rule the winter-case form states ("Honest review · 10–2000 characters"); the messages are
/// English whatever the interface language.
/// </summary>
public static class EnglishReviewValidator
{
    private const int MinLength = 10;
    private const int MaxLength = 2000;

    public static bool TryValidate(string body, out string? error)
    {
        // Surrounding blanks are not review text, so they count towards neither bound.
        var length = body.Trim().Length;
        error = length < MinLength ? $"The review must be at least {MinLength} characters long."
            : length > MaxLength ? $"The review must be at most {MaxLength} characters long."
            : null;
        return error is null;
    }
}
