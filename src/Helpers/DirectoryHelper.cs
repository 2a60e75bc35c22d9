/*
 * Resolves a per-user application data folder once, in the static constructor, creates it if it is
 * absent, and exposes its path read-only.
 */
namespace PelreZo.Flux.Helpers;

public class DirectoryHelper
{
    private static readonly string AppDataDirectory;

    static DirectoryHelper()
    {
        AppDataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelreZoFlux");

        if (!Directory.Exists(AppDataDirectory))
            Directory.CreateDirectory(AppDataDirectory);
    }

    public static string DataDirectory => AppDataDirectory;
}
