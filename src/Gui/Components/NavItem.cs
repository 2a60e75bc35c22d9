namespace PelreZo.Flux.Gui.Components;

/// <summary>
/// An entry of the shell's icon rail
/// </summary>
public class NavItem
{
    /// <summary>Gets or sets the translation key of the label</summary>
    public string Label { get; set; } = string.Empty;
    /// <summary>Gets or sets the page address</summary>
    public string Link { get; set; } = string.Empty;
    /// <summary>Gets or sets the icon class</summary>
    public string Icon { get; set; } = string.Empty;
}
