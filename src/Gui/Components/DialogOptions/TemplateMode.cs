namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// An enum representing the different browsing modes that can be used for the Input Drop Zones
/// </summary>
public enum TemplateMode
{
    /// <summary>
    /// Indicates that the Input Drop Zones are in Custom mode
    /// </summary>
    Custom,

    /// <summary>
    /// Indicates that the Input Drop Zones are for the Subtitles media types
    /// </summary>
    Subtitles,

    /// <summary>
    /// Indicates that the Input Drop Zones are for the Audio media types
    /// </summary>
    Audio
}
