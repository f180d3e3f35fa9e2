using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

/// <summary>
/// One award tile; the picture arrives after the tile is shown.
/// </summary>
public sealed partial class AwardTileViewModel(AwardDto award, bool isCurrent) : ObservableObject
{
    [ObservableProperty] private ImageSource? _image;

    public string Title { get; } = award.Title;
    public bool Owned { get; } = award.Owned;
    public bool IsCurrent { get; } = isCurrent;
    public string PercentText { get; } = AwardFormat.Percent(award.Percent) + "%";
}
