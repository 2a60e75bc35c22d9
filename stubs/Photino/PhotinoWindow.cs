// Part of the Photino stand-in (see PhotinoBlazorApp.cs): the window's settings are kept, and
// there is no native window, so nothing is drawn and the window's own file dialogs cannot open.
namespace Photino.NET;

/// <summary>
/// Stand-in for the native window. The page is shown in a browser instead (PhotinoBlazorApp.Run).
/// </summary>
public class PhotinoWindow
{
    public PhotinoWindow(PhotinoWindow? parent = null)
    {
        Parent = parent;
    }

    public PhotinoWindow? Parent { get; }
    public string Title { get; set; } = string.Empty;
    public bool ContextMenuEnabled { get; set; } = true;
    public string? IconFile { get; private set; }
    public string? NotificationRegistrationId { get; private set; }
    public bool UseOsDefaultLocation { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    public PhotinoWindow SetTitle(string title)
    {
        Title = title;
        return this;
    }

    public PhotinoWindow SetSize(int width, int height)
    {
        (Width, Height) = (width, height);
        return this;
    }

    public PhotinoWindow SetUseOsDefaultLocation(bool useOsDefault)
    {
        UseOsDefaultLocation = useOsDefault;
        return this;
    }

    public PhotinoWindow SetIconFile(string iconFile)
    {
        IconFile = iconFile;
        return this;
    }

    public PhotinoWindow SetNotificationRegistrationId(string id)
    {
        NotificationRegistrationId = id;
        return this;
    }

    /// <summary>
    /// No native dialog here: answers as if the user cancelled
    /// </summary>
    public Task<string[]> ShowOpenFileAsync(string title, string? defaultPath, bool multiSelect, (string Name, string[] Extensions)[]? filters)
        => Task.FromResult(Array.Empty<string>());

    /// <summary>
    /// No native dialog here: answers as if the user cancelled
    /// </summary>
    public Task<string[]> ShowOpenFolderAsync(string title, string? defaultPath, bool multiSelect)
        => Task.FromResult(Array.Empty<string>());

    /// <summary>
    /// No native dialog here: answers as if the user cancelled
    /// </summary>
    public Task<string?> ShowSaveFileAsync(string title, string? defaultPath, (string Name, string[] Extensions)[]? filters)
        => Task.FromResult<string?>(null);

    public void Close()
    {
    }
}
