using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PubgRecoilController.Models;

namespace PubgRecoilController.ViewModels;

public sealed partial class EqualizerBandViewModel : ObservableObject
{
    private readonly Action<EqualizerBandViewModel> _changed;
    private readonly bool _initializing;

    public EqualizerBandViewModel(int index, EqualizerBand band, Action<EqualizerBandViewModel> changed)
    {
        Index = index;
        Frequency = band.Frequency;
        Label = EqualizerMath.FrequencyLabel(band.Frequency);
        // Any type other than "LSC" or "HSC" shows "Hz".
        Unit = band.Type switch { "LSC" => "LS", "HSC" => "HS", _ => "Hz" };
        _changed = changed;
        // This keeps the starting gain from reaching the change callback, though it is still
        // clamped.
        _initializing = true;
        Gain = band.Gain;
        _initializing = false;
    }

    public int Index { get; }
    public double Frequency { get; }
    public string Label { get; }
    /// <summary>필터 종류(Hz/LS/HS).</summary>
    public string Unit { get; }
    /// <summary>
    /// Negative values use the Unicode minus sign: -3 gives "−3.0" and 2.5 gives "+2.5". A tiny
    /// positive gain such as 0.04 still shows "+0.0".
    /// </summary>
    public string GainText => Gain switch
    {
        > 0 => $"+{Gain:0.0}",
        < 0 => $"−{Math.Abs(Gain):0.0}",
        _ => "0.0",
    };

    [ObservableProperty]
    private double _gain;

    partial void OnGainChanged(double value)
    {
        // 범위를 벗어난 값은 잘라서 다시 설정한다.
        var clamped = EqualizerMath.ClampBand(value);
        // Reassigning re-enters this handler with the clamped value, and that nested call raises
        // GainText and the callback; returning stops them firing twice. The tolerance keeps
        // floating-point noise from re-clamping.
        if (Math.Abs(clamped - value) > 1e-4) { Gain = clamped; return; }
        OnPropertyChanged(nameof(GainText));
        if (!_initializing) _changed(this);
    }
}

public sealed partial class EqualizerPresetOption : ObservableObject
{
    public EqualizerPresetOption(string id, string name, string description, EqualizerPresetKind kind)
    {
        Id = id; Name = name; Description = description; Kind = kind;
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public EqualizerPresetKind Kind { get; }
    public bool IsCustom => Kind == EqualizerPresetKind.Custom;
    [ObservableProperty] private bool _isSelected;
}

public sealed record EqualizerDeviceOption(string Key, string Name, string Preset, bool IsCurrent);

public sealed partial class EqualizerHotkeySlot : ObservableObject
{
    public EqualizerHotkeySlot(int index, string title, string key, Action<EqualizerHotkeySlot, EqualizerPresetOption?> chosen)
    {
        _chosen = chosen;
        Index = index;
        Title = title;
        Key = key;
    }

    private readonly Action<EqualizerHotkeySlot, EqualizerPresetOption?> _chosen;
    private bool _initializing;
    public int Index { get; }
    public string Title { get; }
    public string Key { get; }
    [ObservableProperty] private EqualizerPresetOption? _preset;

    /// <summary>
    /// Sets a preset without reporting it to the chosen callback.
    /// </summary>
    public void Initialize(EqualizerPresetOption? preset)
    {
        _initializing = true;
        Preset = preset;
        _initializing = false;
    }

    partial void OnPresetChanged(EqualizerPresetOption? value)
    {
        if (!_initializing) _chosen(this, value);
    }
}
