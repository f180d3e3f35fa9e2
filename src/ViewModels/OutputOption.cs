namespace PubgRecoilController.ViewModels;

/// <summary>
/// A selectable option with an id and a display name.
/// </summary>
public sealed record OutputOption(string Id, string Name)
{
    /// <summary>
    /// Lists that show items through ToString display the Name, not the Id.
    /// </summary>
    public override string ToString() => Name;
}
