using System.Net.Http.Headers;
using System.Text.Json;
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;
using PelreZo.Flux.Models.PelreZoModels;

namespace PelreZo.Flux.Services;

/// <summary>
/// Wraps a long-lived <see cref="HttpClient"/> for communicating with PelreZo.
/// Reads URL and token from <see cref="SettingsService"/> on every request so
/// changes take effect immediately without restarting.
/// </summary>
public class PelreZoService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly SettingsService _settingsService;
    private readonly ILogger _logger;

    public PelreZoService(HttpClient httpClient, SettingsService settingsService, ILogger logger)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Sends a GET to PelreZo
    /// </summary>
    public Task<HttpResponseMessage> GetAsync(string relativePath)
        => SendAsync(HttpMethod.Get, relativePath, null);

    /// <summary>
    /// Posts to PelreZo
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string relativePath, HttpContent? content)
        => SendAsync(HttpMethod.Post, relativePath, content);

    /// <summary>
    /// Posts to PelreZo
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string relativePath, HttpContent? content, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, relativePath, content, cancellationToken);

    /// <summary>
    /// Sends a DELETE to PelreZo 
    /// </summary>
    public Task<HttpResponseMessage> DeleteAsync(string relativePath)
        => SendAsync(HttpMethod.Delete, relativePath, null);

    /// <summary>
    /// Aborts a running file
    /// </summary>
    public Task<HttpResponseMessage> AbortAsync(Guid fileUid)
        => SendAsync(HttpMethod.Post, $"flux/abort/{fileUid}", null);

    /// <summary>
    /// Removes a file from the queue
    /// </summary>
    public Task<HttpResponseMessage> RemoveFromQueueAsync(string mediaType, Guid fileUid)
        => SendAsync(HttpMethod.Delete, $"flux/queue/{mediaType}/{fileUid}", null);

    /// <summary>
    /// Clears finished files
    /// </summary>
    public async Task ClearFinished(string mediaType)
    {
        var response = await DeleteAsync("/flux/queue/"+ mediaType + "/clear");
        response.EnsureSuccessStatusCode();
    }
    
    public async Task<(Stream content, string? fileName)> GetStreamAsync(string relativePath)
    {
        var response = await SendAsync(HttpMethod.Get, relativePath, null, completionOption: HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            response.Dispose();
        response.EnsureSuccessStatusCode();
        // On success the response is not disposed here; the returned stream depends on it, so the
        // caller owns the stream and must dispose it.
        var stream = await response.Content.ReadAsStreamAsync();
        var fileName = GetFileNameFromContentDisposition(response.Content.Headers.ContentDisposition);
        // replace the __SEP__ with the operating system's directory separator
        fileName = fileName?.Replace("__SEP__", Path.DirectorySeparatorChar.ToString());
        fileName = ToRelativeFilePath(fileName);
        return (stream, fileName);
    }

    /// <summary>
    /// Strips empty, "." and ".." segments and leading separators so a server-supplied name stays
    /// below the target folder. For example "/a/../b//c" becomes "a/b/c" on Unix, and "../.."
    /// becomes null.
    /// </summary>
    private static string? ToRelativeFilePath(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return fileName;

        var parts = fileName
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != "." && p != "..");
        var relative = string.Join(Path.DirectorySeparatorChar, parts);
        // A rooted result, such as a drive-qualified name on Windows, is rejected rather than
        // trusted.
        if (relative.Length == 0 || Path.IsPathRooted(relative))
            return null;
        return relative;
    }
    
    private static string? GetFileNameFromContentDisposition(ContentDispositionHeaderValue? disposition) 
    {
        if (disposition == null)
            return null;

        // Prefer filename* (UTF-8 encoded)
        if (!string.IsNullOrWhiteSpace(disposition.FileNameStar))
            return disposition.FileNameStar;

        // Fallback to filename
        if (!string.IsNullOrWhiteSpace(disposition.FileName))
            return disposition.FileName.Trim('"');

        return null;
    }

    /// <summary>
    /// Deletes a file
    /// </summary>
    /// <param name="fileUid">the uid of the file to delete</param>
    public async Task DeleteFile(Guid fileUid)
    {
        var response = await DeleteAsync($"/flux/delete/{fileUid}");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Gets the server file status
    /// </summary>
    /// <param name="mediaType">The type of library to get the files for</param>
    /// <returns>the status of the files from the server</returns>
    public async Task<List<LibraryFileModel>> GetServerFiles(string mediaType)
    {
        var response = await GetAsync("/flux/status/" + mediaType);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        var status = JsonSerializer.Deserialize<FluxSyncData>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        List<LibraryFileModel> files = new();
        
        // Flattens all four server buckets into one list; a missing bucket or a null body adds
        // nothing.
        files.AddRange(status?.Queue ?? new());
        files.AddRange(status?.Processing ?? new());
        files.AddRange(status?.Completed ?? new());
        files.AddRange(status?.Failed ?? new());

        return files;
    }
    
    /// <summary>
    /// Sends a request to PelreZo
    /// </summary>
    /// <param name="method">The HTTP method</param>
    /// <param name="relativePath">The relative path new /api</param>
    /// <param name="content">Content to send as HTTP content</param>
    /// <returns>http response message</returns>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, HttpContent? content,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
    {
        // Settings are loaded on each request so a changed URL or token applies to the very next
        // call.
        var settings = _settingsService.Load();
        var url = BuildUrl(settings, relativePath);

        // Disposing the request also disposes the content the caller passed in, so that content
        // cannot be reused after the call.
        using var request = new HttpRequestMessage(method, url);
        SetAuth(request, settings);

        if (content != null)
            request.Content = content;

        // With ResponseHeadersRead the body is left unbuffered, and the caller must read it from
        // the stream.
        return await _httpClient.SendAsync(request, completionOption);
    }
    
    /// <summary>
    /// Sends a request to PelreZo
    /// </summary>
    /// <param name="method">The HTTP method</param>
    /// <param name="relativePath">The relative path new /api</param>
    /// <param name="content">Content to send as HTTP content</param>
    /// <returns>http response message</returns>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, HttpContent? content, CancellationToken cancellationToken)
    {
        var settings = _settingsService.Load();
        var url = BuildUrl(settings, relativePath);

        using var request = new HttpRequestMessage(method, url);
        SetAuth(request, settings);

        if (content != null)
            request.Content = content;

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private static string BuildUrl(AppSettings settings, string relativePath)
        => settings.ServerUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');

    private static void SetAuth(HttpRequestMessage request, AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AccessToken);
    }

    /// <summary>
    /// The HttpClient is supplied by the caller and is deliberately not disposed here.
    /// </summary>
    public void Dispose() { }
}
