/*
 * Turns an empty string into null; null and any other string, including whitespace, pass through
 * unchanged.
 */
namespace PelreZo.Flux.Gui;

public static class ExtensionMethods
{
    public static string? EmptyAsNull(this string? str)
    {
        if (str == string.Empty)
            return null;
        return str;
    }
}
