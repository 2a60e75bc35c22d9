namespace PelreZo.Flux.Models;

/// <summary>
/// App specific settings
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Gets or sets the server URL
    /// </summary>
    public string ServerUrl { get; set; } = "http://localhost:19200";
    /// <summary>
    /// Gets or sets the user access token
    /// </summary>
    public string? AccessToken { get; set; }
    /// <summary>
    /// Gets or sets the language the app is using
    /// </summary>
    public string Language { get; set; } = "en";
    /// <summary>
    /// Gets or sets the last page visited
    /// </summary>
    public string? LastPage { get; set; }
}
