/*
 * Tests EqualizerViewModel over a real ClientSettingsService and an EqualizerApoService with a
 * replaced ReadInstall, writing into temp folders, and then the pure EqualizerMath helpers. A
 * preset or band change updates settings and writes the preset file into the config folder, adding
 * an Include line to config.txt; the math tests cover clamping, layout round trips, response and
 * fitting.
 */
using PubgRecoilController.Models;
using PubgRecoilController.Services;
using PubgRecoilController.ViewModels;

namespace PubgRecoilController.Tests;

public class EqualizerTests
{
    /// <summary>
    /// ReadInstall returns the temp folder in both path slots plus one device, {dev-1}, whose id
    /// the written file names.
    /// </summary>
    private static (EqualizerViewModel Model, ClientSettingsService Settings, string Config) Create(string? settingsFolder = null)
    {
        var config = Directory.CreateTempSubdirectory("pubgrc-apo").FullName;
        var apo = new EqualizerApoService { ReadInstall = () => (config, config, [("{dev-1}", "Speakers")]) };
        var settings = new ClientSettingsService(settingsFolder ?? Directory.CreateTempSubdirectory("pubgrc-test").FullName);
        return (new EqualizerViewModel(settings, apo), settings, config);
    }

    [Fact]
    public void SelectingABuiltInPresetShowsItsBandsAndPreamp()
    {
        var (model, settings, _) = Create();
        model.SelectedPreset = model.Presets.Single(preset => preset.Id == "footsteps");
        Assert.Equal(-6.5, model.Preamp);
        Assert.Equal(EqualizerMath.BuiltIn[1].Bands, model.Bands.Select(band => band.Gain));
        // The choice is stored per device, keyed by the id that ReadInstall reported.
        Assert.Equal("footsteps", settings.Current.EqualizerDevicePresets["{dev-1}"]);
    }

    [Fact]
    public void BandChangeWritesTheConfigAndIncludesItOnce()
    {
        var (model, _, config) = Create();
        var main = Path.Combine(config, "config.txt");
        File.WriteAllText(main, "Preamp: -3 dB");
        // 4.04 rounds to a tenth and is written as 4; setting a band alone rewrites the file.
        model.Bands[6].Gain = 4.04;
        model.Bands[0].Gain = -1;
        var lines = File.ReadAllLines(Path.Combine(config, EqualizerApoService.FileName));
        Assert.Equal(["Device: {dev-1}", "Preamp: 0 dB", "Filter 1: ON PK Fc 31 Hz Gain -1 dB Q 1.41"], lines[1..4]);
        Assert.Equal("Filter 7: ON PK Fc 2000 Hz Gain 4 dB Q 1.41", lines[9]);
        // After two band changes the existing preamp line is kept and a single Include line
        // follows it.
        Assert.Equal(["Preamp: -3 dB", $"Include: {EqualizerApoService.FileName}"], File.ReadAllLines(main));
        Assert.True(model.HasPeakWarning);
        Assert.Equal(120, model.CurvePoints.Split(' ').Length);
    }

    [Fact]
    public void CustomPresetKeepsItsLayoutAndStopsAtTheLimit()
    {
        var (model, settings, _) = Create();
        model.Bands[0].Gain = 3;
        model.CustomName = "Mine";
        model.SaveCustomPresetCommand.Execute(null);
        var saved = settings.Current.EqualizerCustomPresets.Single();
        Assert.True(EqualizerMath.SameLayout(EqualizerMath.DefaultLayout(), EqualizerMath.ToBands(saved.Gains, saved.Frequencies, saved.Qualities, saved.Types)));
        Assert.Equal(3, saved.Gains[0]);
        Assert.Equal("Mine", model.SelectedPreset!.Name);
        // Saving repeatedly after one save still leaves exactly MaxCustomPresets, and the list
        // holds the built-ins plus those customs.
        for (int i = 0; i < EqualizerMath.MaxCustomPresets; i++) model.SaveCustomPresetCommand.Execute(null);
        Assert.Equal(EqualizerMath.MaxCustomPresets, settings.Current.EqualizerCustomPresets.Count);
        Assert.Equal(EqualizerMath.BuiltIn.Count + EqualizerMath.MaxCustomPresets, model.Presets.Count);
    }

    [Fact]
    public void UnnamedCustomPresetTakesTheFirstFreeNumber()
    {
        var (model, settings, _) = Create();
        model.SaveCustomPresetCommand.Execute(null);
        model.SaveCustomPresetCommand.Execute(null);
        model.DeleteCustomPresetCommand.Execute(model.Presets.First(preset => preset.IsCustom));
        model.SaveCustomPresetCommand.Execute(null);
        static string Default(int number) => LocalizationService.Instance.Text("Equalizer.CustomDefaultName", number);
        // After one preset is deleted, the next unnamed save takes number 1 again and is appended
        // after preset 2.
        Assert.Equal([Default(2), Default(1)], settings.Current.EqualizerCustomPresets.Select(preset => preset.Name));
    }

    [Fact]
    public void PresetIsWrittenWhenApoIsSetUpAfterTheStart()
    {
        var config = Directory.CreateTempSubdirectory("pubgrc-apo").FullName;
        var apo = new EqualizerApoService { ReadInstall = () => (null, null, []) };
        var model = new EqualizerViewModel(new ClientSettingsService(Directory.CreateTempSubdirectory("pubgrc-test").FullName), apo);
        model.SelectedPreset = model.Presets.Single(preset => preset.Id == "footsteps");
        // The install becomes visible only now, and RefreshStatus writes the preset that was
        // chosen earlier.
        apo.ReadInstall = () => (config, config, [("{dev-1}", "Speakers")]);
        model.RefreshStatus();
        Assert.Contains("Preamp: -6.5 dB", File.ReadAllLines(Path.Combine(config, EqualizerApoService.FileName)));
    }

    [Fact]
    public async Task HotkeySlotChoiceIsSavedAndRestoredWithoutSavingAgain()
    {
        var folder = Directory.CreateTempSubdirectory("pubgrc-test").FullName;
        var (model, settings, _) = Create(folder);
        model.HotkeySlots[1].Preset = model.Presets.Single(preset => preset.Id == "voice");
        Assert.Equal("voice", settings.Current.EqualizerSlotPresets[1]);
        await settings.SaveAsync();
        var path = Path.Combine(folder, "settings.json");
        var restartedSettings = new ClientSettingsService(folder);
        // Deleting settings.json after loading shows whether restoring the slots saves again: the
        // file must stay absent.
        File.Delete(path);
        var restarted = new EqualizerViewModel(restartedSettings, new EqualizerApoService { ReadInstall = () => (null, null, []) });
        Assert.Equal("voice", restarted.HotkeySlots[1].Preset!.Id);
        Assert.False(File.Exists(path));
        // Applying the slot's hotkey switches to the voice preset, whose preamp is -4 dB.
        Assert.True(restarted.ApplyHotkey(restarted.HotkeySlots[1].Key));
        Assert.Equal(-4, restarted.Preamp);
    }

    [Fact]
    public void ClampBandClampsAndRoundsToATenth()
    {
        // 31.27 is clamped to 30, 2.46 rounds to 2.5, and NaN becomes 0.
        Assert.Equal(30, EqualizerMath.ClampBand(31.27));
        Assert.Equal(2.5, EqualizerMath.ClampBand(2.46));
        Assert.Equal(0, EqualizerMath.ClampBand(double.NaN));
    }

    [Fact]
    public void ToBandsFallsBackToTheDefaultLayoutWhenLengthsDisagree()
    {
        // Three gains against two frequencies disagree, so the default frequencies are used and
        // the gains are padded with zeros to ten bands.
        var bands = EqualizerMath.ToBands([1, 2, 3], [100, 200], null, null);
        Assert.Equal(EqualizerMath.DefaultFrequencies.Select(f => (double)f), bands.Select(band => band.Frequency));
        Assert.Equal([1, 2, 3, 0, 0, 0, 0, 0, 0, 0], bands.Select(band => band.Gain));
    }

    [Fact]
    public void WrittenLayoutReadsBackAsTheSameLayout()
    {
        // Uneven values and the unknown type XX check that rounding on write keeps the layout
        // equal; XX comes back as PK.
        var bands = EqualizerMath.ToBands([1.234, -2], [123.456, 5000.004], [0.70711, 2.5], ["LSC", "XX"]);
        EqualizerMath.WriteLayout(bands, out var gains, out var frequencies, out var qualities, out var types);
        Assert.True(EqualizerMath.SameLayout(bands, EqualizerMath.ToBands(gains, frequencies, qualities, types)));
        Assert.Equal(["LSC", "PK"], types);
    }

    [Fact]
    public void SingleBandReachesItsGainAtItsCentre() =>
        Assert.Equal(4, EqualizerMath.ResponseDb(1000, [new EqualizerBand { Frequency = 1000, Gain = 6 }], -2), 2);

    [Fact]
    public void FitCarriesTheCurveOntoAnotherLayout()
    {
        // A 6 dB boost on the sixth default band is fitted onto three bands, and the 1000 Hz band
        // lands within 0.5 dB of 6.
        var source = EqualizerMath.DefaultLayout([0, 0, 0, 0, 0, 6]);
        var layout = EqualizerMath.ToBands([0, 0, 0], [250, 1000, 4000], null, null);
        var fitted = EqualizerMath.Fit(source, layout);
        Assert.Equal(6, fitted[1].Gain, 0.5);
        Assert.InRange(fitted[0].Gain, -1, 1);
        // Fit returns new bands and leaves the layout passed in at 0 dB.
        Assert.All(layout, band => Assert.Equal(0, band.Gain));
    }
}
