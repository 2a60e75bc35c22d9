namespace PelreZo.Flux.Helpers;

/// <summary>
/// Looks up the texts of the loaded language. Nested JSON objects give dotted keys
/// ("Labels.Select"); a key the language lacks falls back to English, and one English lacks too
/// comes back as the key itself, so a gap shows on screen instead of failing.
/// </summary>
public static class Translater
{
    private static Dictionary<string, string> _texts = new();
    private static Dictionary<string, string>? _english;

    /// <summary>
    /// Raised after a language has been loaded
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Loads a language from its JSON text
    /// </summary>
    public static void Init(string languageJson)
    {
        _texts = Parse(languageJson);
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Gets the text for a key, or the key itself when no language has it
    /// </summary>
    public static string Instant(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;
        if (_texts.TryGetValue(key, out var text))
            return text;
        _english ??= Parse(EmbeddedResourceReader.GetLanguage("en"));
        return _english.TryGetValue(key, out text) ? text : key;
    }

    /// <summary>
    /// Translates a key that has a translation; any other text is returned as it is
    /// </summary>
    public static string TranslateIfNeeded(string? keyOrText)
        => keyOrText != null && HasTranslation(keyOrText) ? Instant(keyOrText) : keyOrText ?? string.Empty;

    /// <summary>
    /// Gets whether the loaded language or English has a text for the key
    /// </summary>
    public static bool HasTranslation(string key)
        => Instant(key) != key;

    private static Dictionary<string, string> Parse(string json)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(json))
            return result;
        using var doc = JsonDocument.Parse(json);
        Flatten(doc.RootElement, string.Empty, result);
        return result;
    }

    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> result)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            result[prefix] = element.ValueKind == JsonValueKind.String ? element.GetString()! : element.ToString();
            return;
        }
        foreach (var property in element.EnumerateObject())
            Flatten(property.Value, prefix.Length == 0 ? property.Name : prefix + "." + property.Name, result);
    }
}
