/*
 * Chooses a dialog implementation by platform: native GTK dialogs on Linux, a native save dialog
 * on macOS, and the Photino window's own dialogs otherwise. Every dialog except the macOS save
 * dialog opens in the given folder if it exists, or else in the user's profile folder. SetWindow
 * must be called before any dialog opens on Windows or macOS, since those dialogs go through the
 * window.
 */
using Photino.NET;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// File dialogs: GTK's on Linux, AppleScript's for saving on macOS, otherwise the Photino window's own
/// </summary>
public class PhotinoFileDialogService : IFileDialogService
{
    private PhotinoWindow? _window;

    /// <summary>
    /// Sets the window the dialogs belong to
    /// </summary>
    public void SetWindow(PhotinoWindow window) => _window = window;

    /// <summary>
    /// A null, blank or deleted folder falls back to the profile folder.
    /// </summary>
    private static string StartIn(string? directory)
        => !string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)
            ? directory
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <inheritdoc />
    public async Task<string[]> ShowOpenFileDialogAsync(string title, bool multiSelect, string? startDirectory = null, params (string description, string[] extensions)[] filters)
        // GTK answers a cancel with null; the interface promises an empty array.
        => (OperatingSystem.IsLinux()
            ? await NativeGtkFileDialog.ShowOpenFileDialogAsync(title, multiSelect, StartIn(startDirectory), filters)
            : await _window!.ShowOpenFileAsync(title, StartIn(startDirectory), multiSelect, filters)) ?? [];

    /// <inheritdoc />
    public async Task<string?> ShowSaveFileDialogAsync(string title, string defaultName, string? startDirectory = null, params (string description, string[] extensions)[] filters)
    {
        if (OperatingSystem.IsLinux())
            return await NativeGtkFileDialog.ShowSaveFileDialogAsync(title, defaultName, StartIn(startDirectory), filters);
        // On platforms other than Linux and macOS, the Photino save dialog is given one full
        // suggested path, built from the start folder and the default name.
        if (!OperatingSystem.IsMacOS())
            return await _window!.ShowSaveFileAsync(title, Path.Combine(StartIn(startDirectory), defaultName), filters);
        try
        {
            // The macOS dialog receives the raw start directory, without StartIn's fallback, and
            // signals a cancel by throwing. That exception is turned into null.
            return await MacNativeSaveDialog.ShowSaveFileDialogAsync(title, defaultName, startDirectory);
        }
        catch (OperationCanceledException)
        {
            // Null tells the caller nothing was chosen, which matches the other platforms' cancel
            // result.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<string?> ShowFolderSelectDialogAsync(string title, string? startDirectory = null)
        => OperatingSystem.IsLinux()
            ? await NativeGtkFileDialog.ShowFolderSelectDialogAsync(title, StartIn(startDirectory))
            : (await _window!.ShowOpenFolderAsync(title, StartIn(startDirectory), false)).FirstOrDefault();
}
