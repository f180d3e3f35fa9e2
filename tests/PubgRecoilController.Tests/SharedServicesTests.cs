/*
 * Checks the shared client services against real temporary folders: the localization singleton's
 * language switching, formatting and key fallback, settings that survive a reload, a device ID
 * created once under a re-entrant request, and the diagnostic journal's enabled switch. Each test
 * makes its own temp directory, so tests share no files. The localization test changes a
 * process-wide instance and undoes only its own event subscription.
 */
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class SharedServicesTests
{
    [Fact]
    public void LocalizationSwitchesFormatsAndFallsBack()
    {
        var localization = LocalizationService.Instance;
        var changes = 0;
        // Counts LanguageChanged raises; both Apply calls below must raise it, the unknown code
        // included.
        EventHandler count = (_, _) => changes++;
        localization.LanguageChanged += count;
        try
        {
            // Upper-case "EN" is accepted, and the argument 7 is filled into the English template.
            localization.Apply("EN");
            Assert.True(localization.IsEnglish);
            Assert.Equal("Next attempt in 7 s", localization.Text("ServerStatus.NextAttempt", 7));
            // An unknown code falls back to "ru" instead of keeping English.
            localization.Apply("xx");
            Assert.Equal("ru", localization.CurrentLanguage);
            Assert.Equal(2, changes);
            // A missing key returns the key itself instead of throwing.
            Assert.Equal("No.Such.Key", localization.Text("No.Such.Key"));
        }
        finally
        {
            localization.LanguageChanged -= count;
        }
    }

    [Fact]
    public async Task SettingsSaveAndReload()
    {
        var folder = Directory.CreateTempSubdirectory("pubgrc-settings").FullName;
        var settings = new ClientSettingsService(folder);
        settings.Current.Theme = "light";
        settings.Current.MapGridCorners["8x8"] = [10, 20];
        await settings.SaveAsync();
        // A second service on the same folder reads what SaveAsync wrote; UpdateChannel was never
        // set, so "stable" is its default after the reload.
        var reloaded = new ClientSettingsService(folder).Current;
        Assert.Equal("light", reloaded.Theme);
        Assert.Equal([10, 20], reloaded.MapGridCorners["8x8"]);
        Assert.Equal("stable", reloaded.UpdateChannel);
    }

    [Fact]
    public async Task DeviceIdIsMadeOnceWhenAskedForTwiceAtFirstLaunch()
    {
        // Unprotect returns its input, so saved data reads back unchanged without real decryption.
        var storage = new SecureStorage(Directory.CreateTempSubdirectory("pubgrc-identity").FullName) { Unprotect = data => data };
        var identity = new DeviceIdentityService(storage);
        var asked = false;
        Task<string>? second = null;
        // The second request arrives while the first is saving the new installation ID.
        storage.Protect = data => { if (!asked) { asked = true; second = identity.GetAsync(); } return data; };
        // The first GetAsync calls Protect, which starts the second call; both must give one ID,
        // and a fresh service on the same storage must read it back.
        var first = await identity.GetAsync();
        Assert.Equal(first, await second!);
        Assert.Equal(first, await new DeviceIdentityService(storage).GetAsync());
    }

    [Fact]
    public void JournalWritesOnlyWhenEnabled()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pubgrc-log").FullName, "logs", "adaptive.log");
        var journal = new LocalDiagnosticJournal(() => path);
        // While disabled, Write creates no file.
        journal.Write("hidden");
        Assert.False(File.Exists(path));
        journal.Enabled = true;
        journal.Write("shown");
        Assert.EndsWith(" shown", File.ReadAllText(path).TrimEnd());
    }
}
