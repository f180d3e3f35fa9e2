namespace PubgRecoilController.ViewModels;

/// <summary>
/// Auswahloption mit Id und Anzeigename.
/// </summary>
public sealed record OutputOption(string Id, string Name)
{
    /// <summary>
    /// Lists that show items through ToString display the Name, not the Id.
    /// </summary>
    public override string ToString() => Name;
}
