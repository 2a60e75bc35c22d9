using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Services;

/// <summary>
/// Singleton service for managing application settings
/// </summary>
public class SettingsService
{
    private static readonly object _lock = new();
    private static AppSettings? _cachedSettings;
    private static bool _loaded = false;
    private static readonly string SettingsPath = Path.Combine(DirectoryHelper.DataDirectory, "settings.json");
    private static readonly string KeyPath = Path.Combine(DirectoryHelper.DataDirectory, "settings.key");
    /// <summary>
    /// The salt goes into the old key derivation, which now only reads tokens saved before the key
    /// file existed.
    /// </summary>
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("SETTINGS_SALT_PLACEHOLDER");

    public event Action<bool>? AccessTokenStateChanged;
    public event Action? OnSettingsChanged;
    
    static SettingsService()
    {
        LoadFromDisk();
    }


    public static void SetLastPage(string page)
    {
        var settings = Get();
        settings.LastPage = page;
        Save();
    }

    /// <summary>
    /// Gets the directory where thumbnail cache is stored
    /// </summary>
    public string GetThumbnailCacheDirectory()
    {
        var cacheDir = Path.Combine(DirectoryHelper.DataDirectory, "cache", "thumbnails");
        Directory.CreateDirectory(cacheDir);
        return cacheDir;
    }

    /// <summary>
    /// Gets the directory where per-node recent-log cache files are stored
    /// </summary>
    public string GetLogCacheDirectory()
    {
        var cacheDir = Path.Combine(DirectoryHelper.DataDirectory, "cache", "logs");
        Directory.CreateDirectory(cacheDir);
        return cacheDir;
    }

    /// <summary>
    /// Gets the current application settings
    /// </summary>
    public static AppSettings Get() => LoadFromDisk();

    /// <summary>
    /// Loads settings from disk
    /// </summary>
    public AppSettings Load() => Get();

    /// <summary>
    /// Saves current settings to disk
    /// </summary>
    public static void Save()
    {
        if (_cachedSettings == null)
            return;

        var settings = _cachedSettings;
        var directory = Path.GetDirectoryName(SettingsPath);
        if (directory != null)
        {
            Directory.CreateDirectory(directory);
        }
        // Only the token is encrypted; the cache keeps the plain token and the file keeps the
        // encrypted one.
        var encryptedToken = !string.IsNullOrEmpty(settings.AccessToken) ? Encrypt(settings.AccessToken) : null;
        var settingsToSave = new AppSettings
        {
            ServerUrl      = settings.ServerUrl,
            AccessToken    = encryptedToken,
            LastPage       = settings.LastPage,
            Language       = string.IsNullOrWhiteSpace(settings.Language) ? "en" : settings.Language,
        };
        // Only these four fields go to disk; any other AppSettings property is lost on save.
        var json = JsonSerializer.Serialize(settingsToSave, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Saves settings and triggers events when access token state changes
    /// </summary>
    public void SaveWithEvents()
    {
        Save();

        if (_cachedSettings != null)
        {
            // Trigger access token state change event
            AccessTokenStateChanged?.Invoke(!string.IsNullOrWhiteSpace(_cachedSettings.AccessToken));
            
            // Trigger general settings changed event
            OnSettingsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Reloads settings from disk
    /// </summary>
    public static void Reload()
    {
        // The cache is kept until the new settings replace it, so a reader at the same moment gets
        // the old or the new settings, never none.
        lock (_lock)
        {
            _loaded = false;
            LoadFromDisk();
        }
    }

    #region Private Methods

    private static AppSettings LoadFromDisk()
    {
        // Unlocked fast path; the second check under the lock keeps two threads from loading
        // twice.
        if (_loaded)
            return _cachedSettings!;

        lock (_lock)
        {
            if (_loaded)
                return _cachedSettings!;

            if (!File.Exists(SettingsPath))
            {
                _cachedSettings = new AppSettings();
                _loaded = true;
                return _cachedSettings;
            }

            try
            {
                var json = File.ReadAllText(SettingsPath);
                var settings = JsonSerializer.Deserialize<AppSettings>(json);

                if (settings == null)
                {
                    _cachedSettings = new AppSettings();
                    _loaded = true;
                    return _cachedSettings;
                }

                // Decrypt access token
                if (!string.IsNullOrEmpty(settings.AccessToken))
                {
                    settings.AccessToken = Decrypt(settings.AccessToken);
                }

                _cachedSettings = settings;
                _loaded = true;
                return _cachedSettings;
            }
            catch
            {
                _cachedSettings = new AppSettings();
                _loaded = true;
                return _cachedSettings;
            }
        }
    }

    private static byte[] GetKey()
    {
        // A random key, made once and kept beside the settings where only this user may read it
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(DirectoryHelper.DataDirectory);
        using (var stream = OperatingSystem.IsWindows() ? File.Create(KeyPath) : new FileStream(KeyPath, new FileStreamOptions
               {
                   Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
               }))
            stream.Write(key);
        return key;
    }

    private static byte[] GetLegacyKey()
    {
        // The key depends on machine and user name, so the token cannot be read after moving to
        // another machine or account; Decrypt then returns empty.
        var keyBase = Environment.MachineName + Environment.UserName;
        return SHA256.HashData(Encoding.UTF8.GetBytes(keyBase + Encoding.UTF8.GetString(Salt)));
    }

    private static string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = GetKey();
        aes.GenerateIV();
        var iv = aes.IV;

        using var encryptor = aes.CreateEncryptor(aes.Key, iv);
        using var msEncrypt = new MemoryStream();
        // File layout is the random IV followed by the ciphertext, base64-encoded; Decrypt reads
        // that IV back from the front.
        msEncrypt.Write(iv, 0, iv.Length);
        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        using (var swEncrypt = new StreamWriter(csEncrypt))
        {
            swEncrypt.Write(text);
        }

        return Convert.ToBase64String(msEncrypt.ToArray());
    }

    private static string Decrypt(string encryptedText)
    {
        try
        {
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            using var aes = Aes.Create();
            // A token saved before the key file existed was encrypted with the old key.
            aes.Key = File.Exists(KeyPath) ? GetKey() : GetLegacyKey();

            // BlockSize is in bits; AES uses 128, so the IV is the first 16 bytes.
            var iv = new byte[aes.BlockSize / 8];
            var encryptedData = new byte[encryptedBytes.Length - iv.Length];

            Array.Copy(encryptedBytes, 0, iv, 0, iv.Length);
            Array.Copy(encryptedBytes, iv.Length, encryptedData, 0, encryptedData.Length);

            using var decryptor = aes.CreateDecryptor(aes.Key, iv);
            using var msDecrypt = new MemoryStream(encryptedData);
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);

            return srDecrypt.ReadToEnd();
        }
        catch
        {
            // Any failure, including bad base64, input shorter than an IV, or the wrong key,
            // results in an empty token instead of an error.
            return string.Empty;
        }
    }

    #endregion
}
