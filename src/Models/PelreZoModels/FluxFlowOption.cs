namespace PelreZo.Flux.Models.PelreZoModels;

/// <summary>
/// Represents a flow option for processing files
/// </summary>
public class FluxFlowOption
{
    /// <summary>
    /// Gets or sets the unique identifier for this flow option
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// Gets or sets the name of the flow option
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
