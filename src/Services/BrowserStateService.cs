using PelreZo.Flux.Interfaces;
using System.Collections.Generic;

namespace PelreZo.Flux.Services;

/// <summary>
/// Browser State Service
/// </summary>
public class BrowserStateService : IBrowserStateService
{
    private readonly Dictionary<string, string?> _lastFolders = new();

    /// <summary>
    /// Gets the last folder for a particular key
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public string? GetLastFolder(string key)
    {
        // Locked because pickers on different threads may read and write the same dictionary.
        lock (_lastFolders)
        {
            // Returns null both when the key is unknown and when a null path was stored for it.
            return _lastFolders.TryGetValue(key, out var path) ? path : null;
        }
    }

    /// <summary>
    /// Sets the last folder that was listed
    /// </summary>
    /// <param name="key">the key for this folder</param>
    /// <param name="path">the path of the last folder</param>
    public void SetLastFolder(string key, string? path)
    {
        lock (_lastFolders)
        {
            _lastFolders[key] = path;
        }
    }

    /// <summary>
    /// Clears a folder for a particular key
    /// </summary>
    /// <param name="key">The key</param>
    public void ClearLastFolder(string key)
    {
        lock (_lastFolders)
        {
            _lastFolders.Remove(key);
        }
    }
}
