namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the different states a PelreZo Flux file can be in.
/// </summary>
public enum FluxFileState
{
    /// <summary>
    /// The file is queued and waiting to be processed or uploaded.
    /// </summary>
    Queued,

    /// <summary>
    /// The file is currently being processed by the agent.
    /// </summary>
    Processing,

    /// <summary>
    /// The file has completed successfully (download or processing complete).
    /// </summary>
    Completed,

    /// <summary>
    /// The operation failed (upload, download, or processing).
    /// </summary>
    Failed,

    /// <summary>
    /// The file is currently being uploaded to the server.
    /// </summary>
    Uploading,

    /// <summary>
    /// The file is currently being downloaded from the server.
    /// </summary>
    Downloading
}
