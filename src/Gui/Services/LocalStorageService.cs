using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelreZo.Flux.Helpers;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// A secure local storage service for the PelreZo Flux
/// </summary>
public class LocalStorageService
{
    private readonly string _localStoragePath;

    public LocalStorageService()
    {
        _localStoragePath = Path.Combine(DirectoryHelper.DataDirectory, "local-storage.dat");
        // A missing or unreadable file leaves the storage empty rather than throwing.
        Load();
    }

    /// <summary>
    /// Sets an item
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="value">The value</param>
    /// <typeparam name="T">The type</typeparam>
    public void SetItem<T>(string key, T value)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;

        lock (_lock)
        {
            // Values are kept as JSON text. A null value is stored as "null", which reads back as
            // the default.
            var serialized = JsonSerializer.Serialize(value);
            this._storage[key] = serialized;
            // Every change rewrites and re-encrypts the whole file.
            Save();
        }
    }
    /// <summary>
    /// Adds an item
    /// </summary>
    /// <param name="name">The name of the item</param>
    /// <param name="value">The value of the item</param>
    public void AddItem(string name, object value)
    {
        this.SetItem(name, value);
    }

    /// <summary>
    /// Gets an item
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="defaultValue">A default value to return if no item value was found</param>
    /// <typeparam name="T">The tyoe</typeparam>
    /// <returns>An instance of the request type ot the default value</returns>
    public T GetItem<T>(string key, T defaultValue = default!)
    {
        if (string.IsNullOrWhiteSpace(key))
            return defaultValue;

        lock (_lock)
        {
            // A missing or empty key, bad JSON or a null result all return the default value.
            if (!_storage.TryGetValue(key, out var serialized))
                return defaultValue;

            if (string.IsNullOrEmpty(serialized))
                return defaultValue;

            try
            {
                var result = JsonSerializer.Deserialize<T>(serialized);
                return result != null ? result : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// Attempts to get an item
    /// </summary>
    /// <param name="key">The key</param>
    /// <param name="value">The value to return</param>
    /// <typeparam name="T">The type</typeparam>
    /// <returns>True if found otherwise false</returns>
    public bool TryGet<T>(string key, out T value)
    {
        // The out value stays default on every false return.
        value = default!;
        if (string.IsNullOrWhiteSpace(key))
            return false;

        lock (_lock)
        {
            if (!_storage.TryGetValue(key, out var serialized))
                return false;

            if (string.IsNullOrEmpty(serialized))
                return false;

            try
            {
                var result = JsonSerializer.Deserialize<T>(serialized);
                if (result == null)
                    return false;
                value = result;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Removes an item
    /// </summary>
    /// <param name="key">The key of the item to remove</param>
    public void RemoveItem(string key)
    {
        lock (_lock)
        {
            if (this._storage.Remove(key))
                Save();
        }
    }

    /// <summary>
    /// Clears the storage
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _storage.Clear();
            Save();
        }
    }

    /// <summary>
    /// Gets if this key exists
    /// </summary>
    /// <param name="key">The key</param>
    /// <returns>True if exists otherwise false</returns>
    public bool ContainsKey(string key)
    {
        lock (_lock)
        {
            return _storage.ContainsKey(key);
        }
    }

    private readonly object _lock = new();
    /// <summary>
    /// Keys are ordinal, so lookups are case-sensitive.
    /// </summary>
    private Dictionary<string, string> _storage = new(StringComparer.Ordinal);

    // Load storage from disk
    private void Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_localStoragePath))
            {
                _storage = new Dictionary<string, string>(StringComparer.Ordinal);
                return;
            }

            try
            {
                var json = File.ReadAllBytes(_localStoragePath);
                // If the key no longer matches, decryption throws and storage starts empty. The
                // next Save then overwrites the old file.
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(Decrypt(json));
                _storage = dict ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch
            {
                _storage = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }
    }

    // Save storage to disk
    private void Save()
    {
        lock (_lock)
        {
            try
            {
                var dirPath = Path.GetDirectoryName(_localStoragePath);
                if (dirPath != null) 
                    Directory.CreateDirectory(dirPath);

                var json = JsonSerializer.SerializeToUtf8Bytes(_storage);
                var encrypted = Encrypt(json);
                File.WriteAllBytes(_localStoragePath, encrypted);
            }
            catch
            {
                // Ignore write errors to avoid crashing the app
            }
        }
    }

    // Derive a machine-specific key
    private byte[] GetKey()
    {
        // SHA-256 gives 32 bytes, so AES uses a 256-bit key. Changing the machine name or user
        // name changes the key, and the existing file then loads as empty.
        var machine = Environment.MachineName + Environment.UserName;
        return SHA256.HashData(Encoding.UTF8.GetBytes(machine + Encoding.UTF8.GetString(Salt)));
    }

    // AES encryption with IV prepended
    private byte[] Encrypt(byte[] plainBytes)
    {
        using var aes = Aes.Create();
        aes.Key = GetKey();
        // A fresh IV is made on each save and written ahead of the ciphertext. With 100 bytes of
        // JSON, padding gives 112 bytes, so the file is 128 bytes.
        aes.GenerateIV();
        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, aes.IV.Length);
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(plainBytes, 0, plainBytes.Length);
            cs.FlushFinalBlock();
        }
        return ms.ToArray();
    }

    // AES decryption with IV prepended
    private byte[] Decrypt(byte[] cipherBytes)
    {
        using var aes = Aes.Create();
        aes.Key = GetKey();
        // A 128-bit block gives a 16-byte IV. A shorter file yields no bytes, which fails JSON
        // parsing and leads to empty storage.
        var ivLength = aes.BlockSize / 8;
        if (cipherBytes.Length < ivLength)
            return [];

        var iv = new byte[ivLength];
        var cipher = new byte[cipherBytes.Length - ivLength];
        Array.Copy(cipherBytes, 0, iv, 0, ivLength);
        Array.Copy(cipherBytes, ivLength, cipher, 0, cipher.Length);
        aes.IV = iv;
        using var ms = new MemoryStream();
        using (var decryptor = aes.CreateDecryptor())
        using (var cs = new CryptoStream(new MemoryStream(cipher), decryptor, CryptoStreamMode.Read))
        {
            cs.CopyTo(ms);
        }
        return ms.ToArray();
    }

    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("<STORAGE_SALT_PLACEHOLDER>");
}
