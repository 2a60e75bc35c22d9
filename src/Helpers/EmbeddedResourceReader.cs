using System.Reflection;

namespace PelreZo.Flux.Helpers;

public class EmbeddedResourceReader
{
    private const string NAMESPACE = "PelreZo.Flux";
    
    /// <summary>
    /// Gets the language reader
    /// </summary>
    /// <param name="language">the language to get</param>
    /// <returns>the content</returns>
    public static string GetLanguage(string language) 
        => GetString("i18n." + language + ".json");

    /// <summary>
    /// Gets an embedded resource
    /// </summary>
    /// <param name="resourceName">the resource name</param>
    /// <returns>the embedded text file if the resource exists, otherwise an empty string</returns>
    public static string GetString(string resourceName)
    {
        try
        {
            // Manifest names join the namespace and the dotted folder path, e.g. GetLanguage("en")
            // looks up "PelreZo.Flux.i18n.en.json".
            string key = NAMESPACE + "." + resourceName;
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(key);
            // A missing resource gives a null stream rather than an exception, and callers get an
            // empty string either way.
            if (stream == null)
                return string.Empty;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }
}
