using System.Net.Http.Headers;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models.PelreZoModels;

namespace PelreZo.Flux.Services.Remote;

/// <summary>
/// Keeps one server-sent-events connection to the PelreZo server's event stream, with the address
/// and token SettingsService holds at each connect, and retries after a short delay while started
/// </summary>
public class SseService : IPelreZoSseService
{
    /// <summary>
    /// The server's event stream
    /// </summary>
    public const string EventsPath = "/flux/events";

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    // The stream stays open for as long as the server keeps it, so it gets a client without a timeout.
    private readonly HttpClient _httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly SettingsService _settingsService;
    private readonly ILogger _logger;
    private readonly List<Action<string>> _handlers = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event Action<LibraryFileModel>? OnFileUpdated;
    public event Action<bool>? OnConnectionStateChanged;

    public bool IsConnected { get; private set; }

    public SseService(SettingsService settingsService, ILogger logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        // A new address or token takes effect at once.
        _settingsService.OnSettingsChanged += () => _ = Reconnect();
    }

    public void Start()
    {
        if (_loop is { IsCompleted: false })
            return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token));
    }

    public async Task Stop()
    {
        _cts?.Cancel();
        if (_loop != null)
            await _loop;
    }

    public async Task Reconnect()
    {
        await Stop();
        Start();
    }

    public IDisposable Subscribe(Action<string> handler)
    {
        lock (_handlers)
            _handlers.Add(handler);
        return new Subscription(() => { lock (_handlers) _handlers.Remove(handler); });
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var settings = _settingsService.Load();
                using var request = new HttpRequestMessage(HttpMethod.Get, settings.ServerUrl.TrimEnd('/') + EventsPath);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                if (!string.IsNullOrWhiteSpace(settings.AccessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);

                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.WLog($"Event stream refused: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
                else
                {
                    SetConnected(true);
                    using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token));
                    var data = new List<string>();
                    // An event is its "data:" lines, ended by a blank line; other fields are ignored.
                    while (await reader.ReadLineAsync(token) is { } line)
                    {
                        if (line.StartsWith("data:"))
                            data.Add(line[5..].TrimStart());
                        else if (line.Length == 0 && data.Count > 0)
                        {
                            Dispatch(string.Join("\n", data));
                            data.Clear();
                        }
                    }
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                _logger.WLog("Event stream failed: " + ex.Message);
            }
            catch
            {
                // Stopped
            }
            SetConnected(false);
            try
            {
                await Task.Delay(RetryDelay, token);
            }
            catch (OperationCanceledException)
            {
                // Stopped
            }
        }
    }

    private void Dispatch(string data)
    {
        Action<string>[] handlers;
        lock (_handlers)
            handlers = _handlers.ToArray();
        foreach (var handler in handlers)
            handler(data);
        try
        {
            var file = JsonSerializer.Deserialize<LibraryFileModel>(data, JsonOptions);
            if (file != null && file.Uid != Guid.Empty)
                OnFileUpdated?.Invoke(file);
        }
        catch (JsonException)
        {
            // Not a file event
        }
    }

    private void SetConnected(bool connected)
    {
        if (IsConnected == connected)
            return;
        IsConnected = connected;
        _logger.ILog(connected ? "Connected to the event stream." : "Disconnected from the event stream.");
        OnConnectionStateChanged?.Invoke(connected);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _httpClient.Dispose();
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }
}
