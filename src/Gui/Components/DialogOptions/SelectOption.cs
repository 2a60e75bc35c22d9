namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// One choice of an OptionSelect: its label (a translation key or plain text) and value
/// </summary>
public class SelectOption<T>
{
    public string Label { get; set; } = string.Empty;
    public T Value { get; set; } = default!;
}
