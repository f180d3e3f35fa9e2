using System.ComponentModel;
using System.Globalization;

namespace PubgRecoilController.Services;

/// <summary>English and Russian texts by key (LocalizationTexts); views bind to the indexer.</summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private const string DefaultLanguage = "ru";

    public static LocalizationService Instance { get; } = new();

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentLanguage { get; private set; } = DefaultLanguage;
    public bool IsEnglish => CurrentLanguage == "en";

    public string this[string key] => Text(key);

    public void Apply(string? language)
    {
        string normalized = string.Equals(language?.Trim(), "en", StringComparison.OrdinalIgnoreCase) ? "en" : DefaultLanguage;
        if (normalized == CurrentLanguage) return;
        CurrentLanguage = normalized;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnglish)));
        // "Item[]" is the name WPF listens on to refresh every {Binding [Key]}.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string key, params object[] args)
    {
        if (!LocalizationTexts.All.TryGetValue(key, out var texts)) return key;
        string text = IsEnglish ? texts.En : texts.Ru;
        // Without args the text is returned as is, so a literal brace never trips string.Format.
        return args.Length == 0 ? text : string.Format(Culture, text, args);
    }

    // en-GB matches the culture AwardsViewModel formats its numbers with.
    private CultureInfo Culture => CultureInfo.GetCultureInfo(IsEnglish ? "en-GB" : "ru-RU");
}
