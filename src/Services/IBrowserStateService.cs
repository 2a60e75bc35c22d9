namespace PelreZo.Flux.Services;

/// <summary>
/// Service interface for managing browser state across multiple browser instances.
/// </summary>
public interface IBrowserStateService
{
    /// <summary>
    /// Gets the last folder path for the specified browser key prefix.
    /// </summary>
    /// <param name="key">The browser key prefix (e.g., "output-{id}", "drag-and-drop-{id}", "webui-{id}")</param>
    /// <returns>The last folder path, or null if not found</returns>
    string? GetLastFolder(string key);

    /// <summary>
    /// Sets the last folder path for the specified browser key prefix.
    /// </summary>
    /// <param name="key">The browser key prefix (e.g., "output-{id}", "drag-and-drop-{id}", "webui-{id}")</param>
    /// <param name="path">The folder path to store</param>
    void SetLastFolder(string key, string path);

    /// <summary>
    /// Clears the last folder path for the specified browser key prefix.
    /// </summary>
    /// <param name="key">The browser key prefix (e.g., "output-{id}", "drag-and-drop-{id}", "webui-{id}")</param>
    void ClearLastFolder(string key);
}
