/*
 * Shows the macOS native save-file prompt by writing an AppleScript to a temporary file and
 * running it with osascript, then returns the POSIX path that was chosen. A recognised
 * cancellation, or empty output, raises OperationCanceledException. Any other failure returns
 * null.
 */
using System.Diagnostics;

namespace PelreZo.Flux.Helpers;

public static class MacNativeSaveDialog
{
    private const string Osascript = "/usr/bin/osascript";

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again; a"b becomes a\"b, and null becomes empty.
    /// </summary>
    private static string EscapeAppleScriptString(string value)
        => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static async Task<string?> ShowSaveFileDialogAsync(string title, string defaultName, string? startDirectory = null)
    {
        try
        {
            var escapedTitle = EscapeAppleScriptString(title);
            var escapedName = EscapeAppleScriptString(defaultName);
            string script;
            // A given start directory is used only if it exists; otherwise the prompt opens in the
            // user's Documents folder.
            if (!string.IsNullOrWhiteSpace(startDirectory) && Directory.Exists(startDirectory))
            {
                var escapedDir = EscapeAppleScriptString(startDirectory);
                script = $@"
                    set defaultFolder to POSIX file ""{escapedDir}"" as alias
                    set chosenFile to choose file name with prompt ""{escapedTitle}"" default name ""{escapedName}"" default location defaultFolder
                    return POSIX path of chosenFile
                ";
            }
            else
            {
                script = $@"
                    set defaultFolder to (path to documents folder) as alias
                    set chosenFile to choose file name with prompt ""{escapedTitle}"" default name ""{escapedName}"" default location defaultFolder
                    return POSIX path of chosenFile
                ";
            }

            // Write script to a temp file so we avoid all shell/path escaping issues
            var tempScript = Path.GetTempFileName();
            await File.WriteAllTextAsync(tempScript, script);

            var psi = new ProcessStartInfo
            {
                FileName = Osascript,
                Arguments = "\"" + tempScript + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                File.Delete(tempScript);
                return null;
            }

            var output = await process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            File.Delete(tempScript);

            // Exit code 1 = user cancelled; -128 = AppleScript "user canceled" in error
            if (process.ExitCode != 0)
            {
                var err = error.Trim();
                // Only exit code 1 together with cancel text in stderr counts as cancellation; any
                // other non-zero exit returns null.
                if (process.ExitCode == 1 && (err.Contains("-128") || err.Contains("cancel") || err.Contains("Cancel")))
                    throw new OperationCanceledException("User cancelled the save dialog");
                return null;
            }

            var result = output.Trim();
            // A successful exit with no path printed is also treated as a cancellation.
            if (string.IsNullOrEmpty(result))
                throw new OperationCanceledException("User cancelled the save dialog");

            return result;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the catch-all below does not turn a cancellation into null; every
            // other exception, including failure to start osascript, returns null.
            throw;
        }
        catch
        {
            return null;
        }
    }
}
