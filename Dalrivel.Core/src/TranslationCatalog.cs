/*
 * Looks up localized strings by key in per-language tables, falling back to English and then to
 * the key in brackets. Select sets the active culture from a preference or the system UI culture,
 * then raises change notifications so bindings refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dalrivel.Core;

public sealed class TranslationCatalog : INotifyPropertyChanged {
    private readonly IReadOnlyDictionary<string, Dictionary<string, string>> languages;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string Preference { get; private set; } = "auto";
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

    public TranslationCatalog(IReadOnlyDictionary<string, Dictionary<string, string>> languages) {
        if (!languages.ContainsKey("en")) throw new ArgumentException("English fallback is required.");
        this.languages = languages;
    }

    /// <summary>
    /// With Culture "de" and key "ok" missing from the German table, the English value is used; if
    /// English also lacks it, the result is "[ok]".
    /// </summary>
    public string this[string key] => languages[Culture.TwoLetterISOLanguageName].GetValueOrDefault(key) ?? languages["en"].GetValueOrDefault(key) ?? $"[{key}]";
    public string Format(string key, params object[] arguments) => string.Format(Culture, this[key], arguments);

    public void Select(string preference, CultureInfo? systemCulture = null) {
        Preference = preference;
        var candidate = preference == "auto" ? (systemCulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName : preference;
        // An unlisted candidate such as "xx" falls back to English, while Preference still keeps
        // "xx".
        Culture = CultureInfo.GetCultureInfo(languages.ContainsKey(candidate) ? candidate : "en");
        // "Item[]" signals that every indexer value may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
    }
}
