using System.Text.Json.Serialization;

namespace PelreZo.Flux.Models;

/// <summary>
/// Base class for all settings classes that provides property change notification
/// </summary>
public abstract class SettingsBase
{
    /// <summary>
    /// Gets or sets the callback invoked when any setting property changes
    /// </summary>
    [JsonIgnore]
    public Action? OnChanged { get; set; }

    /// <summary>
    /// Initializes a new instance with the specified change callback
    /// </summary>
    protected SettingsBase(Action? onChanged) => OnChanged = onChanged;

    /// <summary>
    /// Sets a field and triggers OnChanged if the value differs
    /// </summary>
    protected void Set<T>(ref T field, T value)
    {
        // Reference types such as lists compare by reference, so in-place edits never notify,
        // while a new list with equal contents does.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // With no callback attached, the value is stored silently.
        OnChanged?.Invoke();
    }
}
