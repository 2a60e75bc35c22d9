using System.Threading.Tasks;
using PelreZo.Flux.Models.PelreZoModels;

namespace PelreZo.Flux.Interfaces;

/// <summary>
/// Service for managing Server-Sent Events Connection to PelreZo Server from the GUI
/// </summary>
public interface IPelreZoSseService : IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the SSE connection is currently connected
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Starts the SSE connection to the server
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the SSE connection to the server
    /// </summary>
    Task Stop();

    /// <summary>
    /// Reconnects to the server (stops and starts the connection)
    /// </summary>
    Task Reconnect();

    /// <summary>
    /// Subscribes to SSE events received from the server
    /// </summary>
    /// <param name="handler">Handler called when events are received</param>
    /// <returns>IDisposable that unsubscribes when disposed</returns>
    IDisposable Subscribe(Action<string> handler);

    /// <summary>
    /// Event that is triggered when a file is updated in real-time
    /// </summary>
    event Action<LibraryFileModel>? OnFileUpdated;
    
    /// <summary>
    /// Event that is triggered when the connection state changes
    /// </summary>
    event Action<bool>? OnConnectionStateChanged;
}
