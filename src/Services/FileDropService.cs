using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Helpers.FileDropHandlers;

namespace PelreZo.Flux.Services;

/// <summary>
/// Manages native OS file drag-and-drop support
/// </summary>
public class FileDropService
{
    private readonly PrefixedLogger _logger;
    

    /// <summary>
    /// Event triggered when files are dropped onto the app
    /// </summary>
    public event Action<string[]>? OnFileDrop;

    /// <summary>
    /// Event triggered when files are dragged over the app
    /// </summary>
    public event Action? OnDragOver;

    /// <summary>
    /// Event triggered when files are no longer dragged over the app
    /// </summary>
    public event Action? OnDragLeave;

    /// <summary>
    /// Gets or sets a value indicating whether allow drop
    /// </summary>
    public bool AllowDrop { get; set; } = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileDropService"/> class
    /// </summary>
    public FileDropService(ILogger logger)
    {
        _logger = new(logger, "FileDropService");
        // The delegates are created once and handed to the native layer, so drops reach this
        // instance for as long as the native layer holds them.
        var triggerFileDrop = new Action<string[]>(TriggerFileDrop);
        var triggerDragOver = new Action(TriggerDragOver);
        var triggerDragLeave = new Action(TriggerDragLeave);
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                _logger.ILog("Registering Mac native drop handler...");
                MacNativeDrop.Enable(triggerFileDrop, triggerDragOver, triggerDragLeave, _logger);
            }
            else if (OperatingSystem.IsLinux())
            {
                _logger.ILog("Registering Linux native drop handler...");
                LinuxNativeDrop.Enable(triggerFileDrop, triggerDragOver, triggerDragLeave, _logger);
            }
            else if (OperatingSystem.IsWindows())
            {
                _logger.ILog("Registering Windows native drop handler...");
                WindowsNativeDrop.Enable(triggerFileDrop, triggerDragOver, triggerDragLeave, _logger);
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, so the app keeps running without drag-and-drop support.
            _logger.ELog("Failed to initialize native file drop handler: " + ex.Message);
        }
    }

    /// <summary>
    /// Triggers the file drop event with the provided files
    /// </summary>
    public void TriggerFileDrop(string[] files)
    { 
        // Drops are ignored while no one listens to OnFileDrop, even when drag-over listeners
        // exist.
        if (!AllowDrop || files == null || files.Length == 0 || OnFileDrop == null)
            return;
        _logger.ILog($"Files dropped ({files.Length}): {string.Join(", ", files)}");
        OnFileDrop?.Invoke(files);
    }
    public void TriggerDragOver()
    {
        // Gated on OnFileDrop rather than OnDragOver, so the drag highlight only shows when a drop
        // would be handled.
        if (!AllowDrop || OnFileDrop == null)
            return; 
        OnDragOver?.Invoke();
    }
    public void TriggerDragLeave()
    {
        if (!AllowDrop || OnFileDrop == null)
            return; 
        OnDragLeave?.Invoke();
    }
}
