/*
 * Drives the equalizer page. It loads a built-in or saved custom preset into editable bands and a
 * preamp, draws the response curve and its peak, and writes the result through _apo whenever its
 * status is ready. The chosen preset is remembered both globally and per output device, and
 * settings are saved without awaiting. While the page sets values itself, the _quiet flag (set
 * through Quietly) keeps the change handlers from saving or applying. Band and hotkey slot objects
 * report user changes back through callbacks passed at construction.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PubgRecoilController.Models;
using PubgRecoilController.Services;

namespace PubgRecoilController.ViewModels;

/// <summary>The equalizer page; every change is applied to Equalizer APO at once.</summary>
public sealed partial class EqualizerViewModel : ObservableObject
{
    // The view stretches this box; ±15 dB spans its height, 0 dB in the middle.
    private const double PlotWidth = 600, PlotHeight = 160, PlotRange = 15;
    private const int PlotPoints = 120;
    // Global hotkeys need a modifier so the bare keys still reach the game; F1-F5 belong to the
    // program's own keyboard hook, which reacts to them whatever the modifiers.
    private static readonly string[] SlotKeys = ["Ctrl+F6", "Ctrl+F7", "Ctrl+F8"];
    private readonly ClientSettingsService _settings;
    private readonly EqualizerApoService _apo;
    private List<EqualizerBand> _layout = EqualizerMath.DefaultLayout();
    // Set while the page itself sets values, so nothing is saved or applied for them.
    private bool _quiet;

    public EqualizerViewModel(ClientSettingsService settings, EqualizerApoService apo)
    {
        _settings = settings;
        _apo = apo;
        // Status is read first because the preset lookup below and Update both depend on its
        // device key and state.
        Status = apo.ReadStatus(settings.Current.EqualizerDevice);
        // A preset remembered for the current device wins over the global one; null falls through
        // to the global id.
        var id = Status.DeviceKey is { } device ? settings.Current.EqualizerDevicePresets.GetValueOrDefault(device) : null;
        BuildPresets(id ?? settings.Current.EqualizerPreset);
        // BuildPresets sets SelectedPreset quietly, so its change handler does not load the bands,
        // and Show must be called here. SelectedPreset is never null because BuildPresets falls
        // back to Presets[0].
        Show(SelectedPreset!);
        // At startup the curve is only drawn. Nothing is written until a choice is made or the
        // status is refreshed.
        Update(apply: false);
        ShowDevices();
    }

    public ObservableCollection<EqualizerPresetOption> Presets { get; } = [];
    public ObservableCollection<EqualizerBandViewModel> Bands { get; } = [];
    public ObservableCollection<EqualizerDeviceOption> Devices { get; } = [];
    public ObservableCollection<EqualizerHotkeySlot> HotkeySlots { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))] private EqualizerApoStatus _status = new(EqualizerApoState.NotInstalled, "", "", "");
    [ObservableProperty] private EqualizerPresetOption? _selectedPreset;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PreampText))] private double _preamp;
    // "x,y x,y …" in the plot box, for a Polyline's Points.
    [ObservableProperty] private string _curvePoints = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPeakWarning), nameof(PeakWarning))] private double _peakDb;
    [ObservableProperty] private string _customName = "";
    [ObservableProperty] private string _message = "";

    public string StatusText => Status.State switch
    {
        EqualizerApoState.NotInstalled => T("Equalizer.Status.NotInstalled"),
        EqualizerApoState.NoDevice => T("Equalizer.Status.NoDevice"),
        _ => T("Equalizer.Status.Ready", Status.DeviceName),
    };
    /// <summary>
    /// The three format sections give "+1.5 dB" for positive values, a true minus sign for negative
    /// ones and "0.0 dB" for zero.
    /// </summary>
    public string PreampText => $"{Preamp:+0.0;−0.0;0.0} dB";
    public bool HasPeakWarning => PeakDb > 0;
    public string PeakWarning => T("Equalizer.PeakWarning", $"+{PeakDb:0.0}");

    /// <summary>
    /// Re-reads Equalizer APO, which may have been installed or set up meanwhile, and writes the
    /// current preset when it is ready, so "ready" never stands for a config holding nothing of ours.
    /// </summary>
    public void RefreshStatus()
    {
        Status = _apo.ReadStatus(_settings.Current.EqualizerDevice);
        ShowDevices();
        Update(apply: true);
    }

    public void RefreshLocalization()
    {
        BuildPresets(SelectedPreset?.Id);
        ShowDevices();
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(PeakWarning));
    }

    /// <summary>Applies the slot's preset when its key is pressed; false when the slot holds none.</summary>
    public bool ApplyHotkey(string key)
    {
        // False both when no slot has this key and when the slot is empty.
        if (HotkeySlots.FirstOrDefault(slot => slot.Key == key)?.Preset is not { } preset) return false;
        Choose(preset);
        return true;
    }

    partial void OnSelectedPresetChanged(EqualizerPresetOption? value)
    {
        // Every option's IsSelected mirrors the selection, so the list can mark the current one.
        foreach (var option in Presets) option.IsSelected = option == value;
        // A list losing its item sets null.
        if (value is not null && !_quiet) Choose(value);
    }

    partial void OnPreampChanged(double value)
    {
        var clamped = EqualizerMath.ClampPreamp(value);
        // An out-of-range value is replaced. The new assignment re-enters this handler in range
        // and runs Update, so returning here avoids a second update. The 1e-4 tolerance keeps
        // rounding noise from looping.
        if (Math.Abs(clamped - value) > 1e-4) { Preamp = clamped; return; }
        // Show sets the preamp quietly because its callers run Update themselves afterwards.
        if (!_quiet) Update(apply: true);
    }

    [RelayCommand]
    private void SaveCustomPreset()
    {
        var saved = _settings.Current.EqualizerCustomPresets;
        if (saved.Count >= EqualizerMath.MaxCustomPresets) { Message = T("Equalizer.CustomLimit", EqualizerMath.MaxCustomPresets); return; }
        // Splits the current layout into parallel arrays for storage.
        EqualizerMath.WriteLayout(_layout, out var gains, out var frequencies, out var qualities, out var types);
        // The first default name no preset holds, so a deletion never leads to a repeated name.
        var name = string.IsNullOrWhiteSpace(CustomName)
            ? Enumerable.Range(1, saved.Count + 1).Select(number => T("Equalizer.CustomDefaultName", number)).First(free => saved.All(preset => preset.Name != free))
            : CustomName.Trim();
        // The id is "custom-" followed by a 32-digit hex GUID without dashes.
        var preset = new EqualizerCustomPreset("custom-" + Guid.NewGuid().ToString("N"), name, Preamp, gains, frequencies, qualities, types);
        saved.Add(preset);
        var option = Option(preset);
        Presets.Add(option);
        CustomName = "";
        // Choose also saves settings, which now include the new preset.
        Choose(option);
        Message = T("Equalizer.CustomSaved", name);
    }

    [RelayCommand]
    private void DeleteCustomPreset(EqualizerPresetOption? option)
    {
        // Only custom presets can be deleted; null and built-in options are ignored.
        if (option is not { IsCustom: true }) return;
        _settings.Current.EqualizerCustomPresets.RemoveAll(preset => preset.Id == option.Id);
        // Initialize clears the slot without firing OnSlotChosen, so the slot mapping is removed
        // from settings here.
        foreach (var slot in HotkeySlots.Where(slot => slot.Preset == option))
        {
            slot.Initialize(null);
            _settings.Current.EqualizerSlotPresets.Remove(slot.Index);
        }
        var wasSelected = SelectedPreset == option;
        Presets.Remove(option);
        // Deleting the shown preset falls back to the first option, and Choose saves. Otherwise
        // only the removal needs saving.
        if (wasSelected) Choose(Presets[0]);
        else _ = _settings.SaveAsync();
        // Devices that remembered the deleted preset now show "—" because Find no longer matches
        // their id.
        ShowDevices();
    }

    // A device without a preset of its own keeps the current one.
    [RelayCommand]
    private void SelectDevice(EqualizerDeviceOption? device)
    {
        if (device is null) return;
        _settings.Current.EqualizerDevice = device.Key;
        // Status is re-read for the newly chosen device before Choose, so Choose stores the preset
        // under that device's key.
        Status = _apo.ReadStatus(device.Key);
        // Fallback order: the device's own preset, then the current one, then the first option.
        Choose(Find(_settings.Current.EqualizerDevicePresets.GetValueOrDefault(device.Key)) ?? SelectedPreset ?? Presets[0]);
    }

    /// <summary>Shows, remembers (also for the current device) and applies a preset.</summary>
    private void Choose(EqualizerPresetOption option)
    {
        // Set quietly so OnSelectedPresetChanged does not call Choose again.
        Quietly(() => SelectedPreset = option);
        Show(option);
        _settings.Current.EqualizerPreset = option.Id;
        // A per-device preset is recorded only when the status names a device.
        if (Status.DeviceKey is { } device) _settings.Current.EqualizerDevicePresets[device] = option.Id;
        // The save is started and not awaited.
        _ = _settings.SaveAsync();
        ShowDevices();
        Update(apply: true);
    }

    private void Show(EqualizerPresetOption option)
    {
        var custom = _settings.Current.EqualizerCustomPresets.FirstOrDefault(preset => preset.Id == option.Id);
        var builtIn = EqualizerMath.BuiltIn.FirstOrDefault(preset => preset.Id == option.Id);
        // Custom presets are matched first. An id found in neither list yields an empty band list.
        var bands = custom is not null ? EqualizerMath.ToBands(custom.Gains, custom.Frequencies, custom.Qualities, custom.Types)
            : EqualizerMath.ToBands(builtIn?.Bands ?? [], null, null, null);
        // A preset saved with another band layout is refitted onto the bands on screen.
        _layout = EqualizerMath.SameLayout(bands, _layout) ? bands : EqualizerMath.Fit(bands, _layout);
        Bands.Clear();
        // Each band view model carries its index into _layout, and Show rebuilds both together so
        // the indexes stay aligned.
        for (int index = 0; index < _layout.Count; index++) Bands.Add(new EqualizerBandViewModel(index, _layout[index], OnBandChanged));
        // Set quietly so the preamp handler does not apply. The value comes from the custom
        // preset, then the built-in one, then 0.
        Quietly(() => Preamp = EqualizerMath.ClampPreamp(custom?.Preamp ?? builtIn?.Preamp ?? 0));
    }

    private void OnBandChanged(EqualizerBandViewModel band)
    {
        // The edited gain is copied into _layout, which is what Update draws and writes.
        _layout[band.Index].Gain = band.Gain;
        Update(apply: true);
    }

    private void Update(bool apply)
    {
        CurvePoints = string.Join(" ", EqualizerMath.CurveFrequencies(PlotPoints).Select((frequency, index) =>
        {
            // Maps dB to the box height. With a height of 160 and a range of 15, 0 dB maps to
            // y=80, +15 dB to 0 and −15 dB to 160. Anything beyond is clamped to the edges.
            var y = Math.Clamp(PlotHeight / 2 * (1 - EqualizerMath.ResponseDb(frequency, _layout, Preamp) / PlotRange), 0, PlotHeight);
            // x runs from 0 at index 0 to 600 at index 119, in steps of 600/119.
            return $"{EqualizerMath.Invariant(index * PlotWidth / (PlotPoints - 1))},{EqualizerMath.Invariant(y)}";
        }));
        PeakDb = EqualizerMath.PeakDb(_layout, Preamp);
        // The curve and peak are always refreshed; writing happens only when asked and when the
        // state is Ready.
        if (!apply || Status.State != EqualizerApoState.Ready) return;
        try
        {
            _apo.Apply(Status, Preamp, _layout);
            // A successful write clears any earlier failure message.
            Message = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = T("Equalizer.WriteFailed", ex.Message);
        }
    }

    /// <summary>Rebuilds the preset options (names follow the language) and the slots that point at them.</summary>
    private void BuildPresets(string? selectedId)
    {
        // Clearing the bound lists can make the views reset the selection or the slot choices, and
        // the quiet flag keeps those resets from being saved.
        Quietly(() =>
        {
            Presets.Clear();
            foreach (var preset in EqualizerMath.BuiltIn)
                Presets.Add(new EqualizerPresetOption(preset.Id, T(preset.NameKey), T(preset.DescriptionKey), EqualizerPresetKind.BuiltIn));
            // Custom presets beyond the limit stay in settings but are not listed.
            foreach (var preset in _settings.Current.EqualizerCustomPresets.Take(EqualizerMath.MaxCustomPresets)) Presets.Add(Option(preset));
            HotkeySlots.Clear();
            for (int index = 0; index < SlotKeys.Length; index++)
            {
                var slot = new EqualizerHotkeySlot(index, T("Equalizer.Slot", index + 1), SlotKeys[index], OnSlotChosen);
                slot.Initialize(Find(_settings.Current.EqualizerSlotPresets.GetValueOrDefault(index)));
                HotkeySlots.Add(slot);
            }
            // An unknown or null id selects the first option.
            SelectedPreset = Find(selectedId) ?? Presets[0];
        });
    }

    private void OnSlotChosen(EqualizerHotkeySlot slot, EqualizerPresetOption? preset)
    {
        // Rebuilding the options empties the old slots' lists; that is not a choice.
        if (_quiet) return;
        // Choosing no preset removes the slot's stored mapping.
        if (preset is null) _settings.Current.EqualizerSlotPresets.Remove(slot.Index);
        else _settings.Current.EqualizerSlotPresets[slot.Index] = preset.Id;
        _ = _settings.SaveAsync();
    }

    private void ShowDevices()
    {
        Devices.Clear();
        foreach (var (key, name) in _apo.Devices)
            Devices.Add(new EqualizerDeviceOption(key, name, Find(_settings.Current.EqualizerDevicePresets.GetValueOrDefault(key))?.Name ?? "—", key == Status.DeviceKey));
    }

    private EqualizerPresetOption? Find(string? id) => Presets.FirstOrDefault(option => option.Id == id);

    private static EqualizerPresetOption Option(EqualizerCustomPreset preset) =>
        new(preset.Id, preset.Name, T("Equalizer.CustomHint"), EqualizerPresetKind.Custom);

    private void Quietly(Action action)
    {
        // Restoring the previous value instead of false keeps nested Quietly calls from ending an
        // outer quiet section early.
        var was = _quiet;
        _quiet = true;
        action();
        _quiet = was;
    }

    private static string T(string key, params object[] args) => LocalizationService.Instance.Text(key, args);
}

public sealed partial class EqualizerBandViewModel : ObservableObject
{
    private readonly Action<EqualizerBandViewModel> _changed;
    private readonly bool _initializing;

    public EqualizerBandViewModel(int index, EqualizerBand band, Action<EqualizerBandViewModel> changed)
    {
        Index = index;
        Frequency = band.Frequency;
        Label = EqualizerMath.FrequencyLabel(band.Frequency);
        // LSC maps to LS, HSC maps to HS, and every other type shows Hz.
        Unit = band.Type switch { "LSC" => "LS", "HSC" => "HS", _ => "Hz" };
        _changed = changed;
        // Setting Gain here runs OnGainChanged, clamping included. The flag stops it from
        // reporting the load as a user change.
        _initializing = true;
        Gain = band.Gain;
        _initializing = false;
    }

    public int Index { get; }
    public double Frequency { get; }
    public string Label { get; }
    /// <summary>The filter type (Hz/LS/HS).</summary>
    public string Unit { get; }
    /// <summary>
    /// Uses the same sign convention as the preamp: an explicit plus sign, a true minus sign, and a
    /// bare 0.0.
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
        // An out-of-range value is clamped and set again.
        var clamped = EqualizerMath.ClampBand(value);
        // The re-assignment re-enters this handler with the clamped value, which then notifies and
        // reports once.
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
    /// <summary>
    /// Set by the page view model for every option whenever the selection changes.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Preset holds the display name of the device's remembered preset, or "—".
/// </summary>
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
    /// <summary>
    /// Distinguishes loads through Initialize from choices made in the view.
    /// </summary>
    private bool _initializing;
    public int Index { get; }
    public string Title { get; }
    public string Key { get; }
    [ObservableProperty] private EqualizerPresetOption? _preset;

    public void Initialize(EqualizerPresetOption? preset)
    {
        _initializing = true;
        // Setting Preset here still raises change notification for the view, but the callback is
        // skipped.
        Preset = preset;
        _initializing = false;
    }

    partial void OnPresetChanged(EqualizerPresetOption? value)
    {
        // Only choices made in the view reach the page, which then stores or removes the slot
        // mapping.
        if (!_initializing) _chosen(this, value);
    }
}
