/*
 * Holds an award group with its tiles, and a tab with the group's key, title and count plus a
 * selection flag that notifies bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PubgRecoilController.ViewModels;

public sealed record AwardGroupViewModel(string Key, string Title, string Hint, string Count, IReadOnlyList<AwardTileViewModel> Tiles);

public sealed partial class AwardGroupTab(string key, string title, string count) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Key { get; } = key;
    public string Title { get; } = title;
    public string Count { get; } = count;
}
