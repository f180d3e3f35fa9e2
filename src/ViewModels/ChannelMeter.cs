using CommunityToolkit.Mvvm.ComponentModel;

namespace PubgRecoilController.ViewModels;

/// <summary>
/// One level-meter bar: <see cref="BarHeight"/> follows the current level.
/// </summary>
public sealed partial class ChannelMeter(string name) : ObservableObject
{
    public const double BarMaximum = 70d;
    public string Name { get; } = name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(BarHeight))]
    private double _level = 0;

    /// <summary>
    /// Unclamped: a Level of 0.5 gives 35, and a Level above 1 overshoots BarMaximum.
    /// </summary>
    public double BarHeight => Level * BarMaximum;
}
