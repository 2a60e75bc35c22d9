namespace PelreZo.Flux.Gui.Components.DialogOptions;

/// <summary>
/// One choice of an OptionSelect: its label (a translation key or plain text) and value
/// </summary>
public class SelectOption<T>
{
    public string Label { get; set; } = string.Empty;
    public T Value { get; set; } = default!;
}

/// <summary>
/// A labelled group of choices, shown as an optgroup
/// </summary>
public class SelectOptionGroup<T> : SelectOption<T>
{
    public List<SelectOption<T>> Items { get; set; } = new();
}
