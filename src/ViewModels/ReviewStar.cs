namespace PubgRecoilController.ViewModels;

/// <summary>
/// One selectable star of the feedback form's rating.
/// </summary>
public sealed record ReviewStar(int Value, bool Filled);
