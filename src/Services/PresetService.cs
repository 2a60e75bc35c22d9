using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelreZo.Flux.Helpers;
using PelreZo.Flux.Models;
using PelreZo.Flux.Helpers.DefaultProfiles;

namespace PelreZo.Flux.Services;

/// <summary>
/// Service for discovering and managing presets of any data type
/// </summary>
public class PresetService
{
    private readonly string _presetRoot;

    static readonly JsonSerializerOptions JsonOptions;
    static readonly JsonSerializerOptions ExportJsonOptions;

    /// <summary>
    /// Two option sets differ only in the converter factory, so saved files and exported strings
    /// can use different shapes of the same Preset.
    /// </summary>
    static PresetService()
    {
        JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        ExportJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        JsonOptions.Converters.Add(new PresetJsonConverterFactory());
        ExportJsonOptions.Converters.Add(new PresetExportJsonConverterFactory());      
    }

    public PresetService()
    {
        _presetRoot = Path.Combine(DirectoryHelper.DataDirectory, "presets");
        // Folders are created up front so that GetAll and Delete normally find them; both still
        // check in case one is removed later.
        EnsureDirectoriesExist();
    }

    private void EnsureDirectoriesExist()
    {
        foreach (var mediaType in Enum.GetValues<MediaType>())
        {
            var mediaDir = GetMediaTypeDirectory(mediaType);
            if (!Directory.Exists(mediaDir))
            {
                Directory.CreateDirectory(mediaDir);
            }
        }
    }

    private string GetMediaTypeDirectory(MediaType mediaType)
    {
        return Path.Combine(_presetRoot, mediaType.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Discover all presets of a given data type for a media type
    /// </summary>
    public IEnumerable<Preset<TData>> GetAll<TData>(MediaType mediaType) where TData : class, new()
    {
        var presets = new List<Preset<TData>>();
        
        // Built-in video defaults come first and keep whatever IsCustom they carry; the pattern
        // match yields nothing when TData differs from the defaults' data type.
        if (mediaType == MediaType.Video)
        {
            if (VideoDefaults.Get() is IEnumerable<Preset<TData>> videoDefaults)
                presets.AddRange(videoDefaults);
        }

        var mediaTypeDir = GetMediaTypeDirectory(mediaType);
        
        if (!Directory.Exists(mediaTypeDir))
        {
            return presets;
        }

        var jsonFiles = Directory.GetFiles(mediaTypeDir, "*.json");

        foreach (var file in jsonFiles)
        {
            try
            {
                var json = File.ReadAllText(file);
                // A file that deserializes to a preset of another data type is not rejected here,
                // so callers should pass the TData that matches the media type.
                var preset = JsonSerializer.Deserialize<Preset<TData>>(json, JsonOptions);
                if (preset != null)
                {
                    // Anything read from disk counts as user-created, whatever the file itself
                    // says.
                    preset.IsCustom = true; // Loaded from file = user-created
                    presets.Add(preset);
                }
            }
            catch
            {
                // Skip invalid files
            }
        }

        return presets;
    }

    /// <summary>
    /// Create a new preset with the given name and data
    /// </summary>
    public Preset<TData> Create<TData>(MediaType mediaType, string name, TData data, string? category = null) where TData : class, new()
    {
        var uid = Guid.NewGuid();
        // The fresh uid matches no existing preset, so every other preset's name counts against
        // the requested name.
        var actualName = EnsureUniqueName<TData>(mediaType: mediaType, requestedName: name, currentUid:uid);
        var preset = new Preset<TData>
        {
            Uid = uid,
            Name = actualName,
            MediaType = mediaType,
            IsCustom = true,
            Category = category ?? "Custom",
            Data = data
        };

        SaveToDisk(preset);
        return preset;
    }

    /// <summary>
    /// Save an existing preset, optionally renaming it (for renames, ensures uniqueness excluding the current preset)
    /// </summary>
    public Preset<TData> Save<TData>(MediaType mediaType, Guid uid, string name, TData data, string? category = null) where TData : class, new()
    {
        // Existing may be a built-in default, in which case no old file exists and its IsCustom
        // and Category carry over to the saved copy.
        var existing = GetAll<TData>(mediaType).FirstOrDefault(p => p.Uid == uid);
        var actualName = EnsureUniqueName<TData>(mediaType: mediaType, requestedName: name, currentUid:uid);

        // If this is a rename, delete the old file first
        if (existing != null)
        {
            var oldPath = GetFilePath(mediaType: mediaType, presetName:existing.Name, uid:existing.Uid);
            var newPath = GetFilePath(mediaType: mediaType, presetName:actualName, uid:uid);
            // Paths differ only when the name changed or one of them falls back to the uid;
            // deleting first keeps a rename from leaving a stale duplicate file.
            if (oldPath != newPath && File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }
        }

        var preset = new Preset<TData>
        {
            Uid = uid,
            Name = actualName,
            MediaType = mediaType,
            IsCustom = existing?.IsCustom ?? true,
            Category = category ?? existing?.Category ?? "Custom",
            Data = data
        };

        SaveToDisk(preset);
        return preset;
    }

    /// <summary>
    /// Rename a preset
    /// </summary>
    public void Rename<TData>(MediaType mediaType, Guid uid, string newName) where TData : class, new()
    {
        // Defaults are included in the lookup, so renaming a default writes a new file that
        // appears next to the built-in one.
        var existing = GetAll<TData>(mediaType).FirstOrDefault(p => p.Uid == uid);
        if (existing == null)
        {
            return;
        }

        var actualName = EnsureUniqueName<TData>(mediaType: mediaType, requestedName: newName, currentUid:uid);

        // Delete old file
        var oldPath = GetFilePath(mediaType: mediaType, presetName:existing.Name, uid:existing.Uid);
        // Old path must be taken before the name changes, since both paths derive from the name.
        existing.Name = actualName;
        var newPath = GetFilePath(mediaType: mediaType, presetName:existing.Name, uid:existing.Uid);
        if (oldPath != newPath && File.Exists(oldPath))
        {
            File.Delete(oldPath);
        }

        SaveToDisk(existing);
    }

    /// <summary>
    /// Delete a preset file
    /// </summary>
    public void Delete(MediaType mediaType, Guid uid)
    {
        var mediaTypeDir = GetMediaTypeDirectory(mediaType);
        
        if (!Directory.Exists(mediaTypeDir))
        {
            return;
        }

        // Try to find by UID inside the JSON
        foreach (var file in Directory.GetFiles(mediaTypeDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                using var doc = JsonDocument.Parse(json);
                // Property lookup here is case-sensitive, unlike deserialization, so a file
                // written with a different casing of Uid is never matched.
                if (doc.RootElement.TryGetProperty("Uid", out var uidElement) &&
                    uidElement.TryGetGuid(out var fileUid) &&
                    fileUid == uid)
                {
                    File.Delete(file);
                    // Only the first file with a matching uid is removed.
                    break;
                }
            }
            catch
            {
                // Skip invalid files
            }
        }
    }

    /// <summary>
    /// Export a preset as JSON string. Only exports the preset's own Data.
    /// </summary>
    public string Export<TData>(Preset<TData> preset) where TData : class, new()
    {
        // The export converter writes Name, MediaType, Category and Data, but no uid.
        return JsonSerializer.Serialize(preset, ExportJsonOptions);
    }

    /// <summary>
    /// Import a preset from an exported JSON string, as a new custom preset (renamed if the name is taken)
    /// </summary>
    public Preset<TData> Import<TData>(MediaType mediaType, string json) where TData : class, new()
    {
        var preset = JsonSerializer.Deserialize<Preset<TData>>(json, ExportJsonOptions)
                     ?? throw new JsonException("The file holds no preset.");
        return Create(mediaType, preset.Name, preset.Data, preset.Category);
    }

    private void SaveToDisk<TData>(Preset<TData> preset) where TData : class, new()
    {
        var filePath = GetFilePath(mediaType: preset.MediaType, presetName:preset.Name, uid:preset.Uid);
        var json = JsonSerializer.Serialize(preset, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    private string GetFilePath(MediaType mediaType, string presetName, Guid uid)
    {
        var mediaTypeDir = GetMediaTypeDirectory(mediaType);
        
        // Ensure the filename is valid (strip any invalid chars)
        var invalidChars = Path.GetInvalidFileNameChars();
        var cleanName = presetName?.Trim() ?? string.Empty;
        var hasInvalidChars = cleanName.Any(c => invalidChars.Contains(c));
        // Names containing separators or ".." would put the file outside the media type folder, so
        // they fall back to the uid name.
        var hasPathTraversal = cleanName.Contains('/') || cleanName.Contains('\\') || cleanName.Contains("..");
        
        // Use uid as fallback if name is empty or contains invalid chars
        var fileName = !string.IsNullOrWhiteSpace(cleanName) && !hasInvalidChars && !hasPathTraversal
            ? $"{cleanName}.json"
            : $"{uid:N}.json";

        return Path.Combine(mediaTypeDir, fileName);
    }

    /// <summary>
    /// Ensure a preset name is unique within its media type directory.
    /// If the requested name already exists (and belongs to a different preset), appends " (n)" until unique.
    /// </summary>
    private string EnsureUniqueName<TData>(MediaType mediaType, string requestedName, Guid currentUid) where TData : class, new()
    {
        // Blank or null names become "Untitled Preset" before the uniqueness check.
        var name = requestedName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "Untitled Preset";

        // Comparison ignores case, so "Fast" and "fast" clash; this is needed on file systems
        // where they would name the same file.
        var existingNames = GetAll<TData>(mediaType)
            .Where(p => p.Uid != currentUid)
            .Select(p => p.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existingNames.Contains(name))
            return name;

        // Generate unique name by appending numeric suffix
        var counter = 1;
        string candidate;
        do
        {
            // Example: with "Fast" and "Fast (1)" taken, the result is "Fast (2)".
            candidate = $"{name} ({counter++})";
        } while (existingNames.Contains(candidate));

        return candidate;
    }
}

/// <summary>
/// Writes a preset as it is saved on disk, with its uid so Delete and uid lookups find it again.
/// </summary>
public class PresetJsonConverter<TData> : JsonConverter<Preset<TData>>
    where TData : class, new()
{
    /// <summary>
    /// Reads the JSON, deserializes the Data without using these converters so it does not loop
    /// </summary>
    /// <param name="reader">the json reader</param>
    /// <param name="typeToConvert">the type to convert to</param>
    /// <param name="options">the options</param>
    /// <returns>the created preset</returns>
    public override Preset<TData>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The factories are removed from a copy of the options; otherwise deserializing Preset
        // again would call this converter and recurse without end.
        var copy = new JsonSerializerOptions(options);
        var presetConverters = new List<JsonConverter>();
        foreach (var c in copy.Converters)
        {
            if (c is PresetJsonConverterFactory || c is PresetExportJsonConverterFactory)
                presetConverters.Add(c);
        }

        foreach (var c in presetConverters)
        {
            copy.Converters.Remove(c);
        }
        
        return JsonSerializer.Deserialize<Preset<TData>>(ref reader, copy);
    }

    /// <summary>
    /// Writes the JSON
    /// </summary>
    /// <param name="writer">the json writer</param>
    /// <param name="value">the value to write</param>
    /// <param name="options">the json options</param>
    public override void Write(Utf8JsonWriter writer, Preset<TData> value, JsonSerializerOptions options)
    {
        // Names pass through the naming policy; the options shown here set none, so plain property
        // names are written.
        var namingPolicy = options.PropertyNamingPolicy;

        writer.WriteStartObject();

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Uid)) ?? nameof(value.Uid));
        writer.WriteStringValue(value.Uid);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Name)) ?? nameof(value.Name));
        writer.WriteStringValue(value.Name);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.MediaType)) ?? nameof(value.MediaType));
        // MediaType is written as its integer value, so renumbering the enum changes what existing
        // files mean.
        writer.WriteNumberValue((int)value.MediaType);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Category)) ?? nameof(value.Category));
        writer.WriteStringValue(value.Category);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Data)) ?? nameof(value.Data));
        // Data is serialized with the caller's options, so converters for the data type still
        // apply.
        JsonSerializer.Serialize(writer, value.Data, options);

        writer.WriteEndObject();
    }
}

public class PresetExportJsonConverter<TData> : JsonConverter<Preset<TData>>
    where TData : class, new()
{
    /// <summary>
    /// Reads the JSON, deserializes the Data without using these converters so it does not loop
    /// </summary>
    /// <param name="reader">the json reader</param>
    /// <param name="typeToConvert">the type to convert to</param>
    /// <param name="options">the options</param>
    /// <returns>the created preset</returns>
    public override Preset<TData>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var copy = new JsonSerializerOptions(options);
        var presetConverters = new List<JsonConverter>();
        foreach (var c in copy.Converters)
        {
            if (c is PresetJsonConverterFactory || c is PresetExportJsonConverterFactory)
                presetConverters.Add(c);
        }

        foreach (var c in presetConverters)
        {
            copy.Converters.Remove(c);
        }
        
        return JsonSerializer.Deserialize<Preset<TData>>(ref reader, copy);
    }

    /// <summary>
    /// Writes the JSON
    /// </summary>
    /// <param name="writer">the json writer</param>
    /// <param name="value">the value to write</param>
    /// <param name="options">the json options</param>
    public override void Write(Utf8JsonWriter writer, Preset<TData> value, JsonSerializerOptions options)
    {
        var namingPolicy = options.PropertyNamingPolicy;

        writer.WriteStartObject();

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Name)) ?? nameof(value.Name));
        writer.WriteStringValue(value.Name);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.MediaType)) ?? nameof(value.MediaType));
        writer.WriteNumberValue((int)value.MediaType);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Category)) ?? nameof(value.Category));
        writer.WriteStringValue(value.Category);

        writer.WritePropertyName(namingPolicy?.ConvertName(nameof(value.Data)) ?? nameof(value.Data));
        JsonSerializer.Serialize(writer, value.Data, options);

        writer.WriteEndObject();
    }
}

/// <summary>
/// Creates a <see cref="PresetJsonConverter{TData}"/> for each Preset&lt;TData&gt;
/// </summary>
public class PresetJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Preset<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(PresetJsonConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;
}

/// <summary>
/// Creates a <see cref="PresetExportJsonConverter{TData}"/> for each Preset&lt;TData&gt;
/// </summary>
public class PresetExportJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Preset<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(PresetExportJsonConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;
}
