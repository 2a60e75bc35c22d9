using PelreZo.Flux.Models;

namespace PelreZo.Flux.Models.PelreZoModels;

/// <summary>
/// Receives sync data from the server
/// </summary>
public class FluxSyncData
{
    /// <summary>
    /// Gets or sets the queue items
    /// </summary>
    public List<LibraryFileModel> Queue { get; set; } = [];

    /// <summary>
    /// Gets or sets the processing items
    /// </summary>
    public List<LibraryFileModel> Processing { get; set; } = [];

    /// <summary>
    /// Gets or sets the completed items
    /// </summary>
    public List<LibraryFileModel> Completed { get; set; } = [];

    /// <summary>
    /// Gets or sets the failed items
    /// </summary>
    public List<LibraryFileModel> Failed { get; set; } = [];
}
