using PelreZo.Shared.Models.FormulaData;

namespace PelreZo.Flux.Models;

/// <summary>
/// Represents a processing preset that users can apply to files
/// </summary>
public class Preset
{
    /// <summary>
    /// Gets or sets the unique identifier for this preset
    /// </summary>
    public Guid Uid { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// Gets or sets the display name of the preset
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Gets or sets whether this is a custom user-defined preset
    /// </summary>
    public bool IsCustom { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the optional category for grouping presets
    /// </summary>
    public string Category { get; set; } = "Custom";
    
    /// <summary>
    /// Gets or sets the media type this preset is for
    /// </summary>
    public MediaType MediaType { get; set; }
}

/// <summary>
/// Generic preset class that stores specific media processing options
/// </summary>
/// <typeparam name="TData">The type of data this preset contains (must be a serializable class)</typeparam>
public class Preset<TData> : Preset where TData : class, new()
{
    /// <summary>
    /// Gets or sets the preset data
    /// </summary>
    public TData Data { get; set; } = new();
}
