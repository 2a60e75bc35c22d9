namespace PelreZo.Flux.Helpers;

/// <summary>
/// Fills {Name} and {Name:format} placeholders of a template from a set of variables
/// </summary>
public static class VariablesHelper
{
    private static readonly Regex Placeholder = new(@"\{([A-Za-z0-9_.]+)(?::([^}]+))?\}");

    /// <summary>
    /// Replaces each placeholder with its variable's value (formatted when a format is given);
    /// a variable that is missing or null becomes empty
    /// </summary>
    public static string ReplaceVariables(string template, Dictionary<string, object?> vars)
    {
        if (string.IsNullOrEmpty(template))
            return string.Empty;
        return Placeholder.Replace(template, match =>
        {
            if (!vars.TryGetValue(match.Groups[1].Value, out var value) || value == null)
                return string.Empty;
            var format = match.Groups[2].Success ? match.Groups[2].Value : null;
            return value is IFormattable formattable
                ? formattable.ToString(format, System.Globalization.CultureInfo.InvariantCulture)
                : value.ToString() ?? string.Empty;
        });
    }
}
