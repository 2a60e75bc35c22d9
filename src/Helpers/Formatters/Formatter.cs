using System.Globalization;

namespace PelreZo.Flux.Helpers.Formatters;

/// <summary>
/// Formats a track value for a title template, as in {channels|channels}
/// </summary>
public interface IFormatter
{
    /// <summary>
    /// Formats the value
    /// </summary>
    string Format(string value, string format);
}

/// <summary>
/// Gets the formatter for a name used in title templates
/// </summary>
public class Formatter : IFormatter
{
    /// <summary>
    /// Gets the formatter for "channels", "bitrate" or "ISO 639-2"; any other name leaves the value as it is
    /// </summary>
    public static IFormatter GetFormatter(string type) => type.Trim().ToLowerInvariant() switch
    {
        "channels" => new ChannelsFormatter(),
        "bitrate" => new BitrateFormatter(),
        "iso 639-2" => new Iso6392Formatter(),
        _ => new Formatter()
    };

    /// <inheritdoc />
    public virtual string Format(string value, string format) => value;
}

/// <summary>
/// A channel count as a layout: 1 is Mono, 2 Stereo, 6 is 5.1 and 8 is 7.1
/// </summary>
public class ChannelsFormatter : Formatter
{
    public override string Format(string value, string format)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var channels))
            return value;
        return channels switch
        {
            < 1.5 => "Mono",
            < 2.5 => "Stereo",
            _ when channels % 1 == 0 => $"{channels - 1}.1",
            _ => channels.ToString(CultureInfo.InvariantCulture)
        };
    }
}

/// <summary>
/// A bitrate in bits per second as kbps, e.g. 192000 as "192 kbps"
/// </summary>
public class BitrateFormatter : Formatter
{
    public override string Format(string value, string format)
        => long.TryParse(value, out var bits) ? $"{bits / 1000} kbps" : value;
}

/// <summary>
/// A language code or English name as its three-letter ISO 639-2 code, e.g. "en" or "English" as "eng"
/// </summary>
public class Iso6392Formatter : Formatter
{
    public override string Format(string value, string format) => FindLanguage(value)?.ThreeLetterISOLanguageName ?? value;

    /// <summary>
    /// The neutral culture of a language code (ISO 639-1, ISO 639-2 including bibliographic codes
    /// such as "ger") or English name, or null when none matches
    /// </summary>
    public static CultureInfo? FindLanguage(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures).Where(c => c.Name.Length > 0).ToList();
        bool Named(CultureInfo c, string name) =>
            c.TwoLetterISOLanguageName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            c.ThreeLetterISOLanguageName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase);
        try
        {
            // ICU knows bibliographic codes only by their English name ("ger" is "German").
            return cultures.FirstOrDefault(c => Named(c, value)) ?? cultures.FirstOrDefault(c => Named(c, CultureInfo.GetCultureInfo(value).EnglishName));
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
