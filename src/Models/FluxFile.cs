using System.Text.Json.Serialization;

namespace PelreZo.Flux.Models;

/// <summary>
/// Base class for all file types in the Flux app
/// </summary>
public abstract class FluxFile
{
    /// <summary>
    /// Gets the type of media this file represents
    /// </summary>
    public abstract MediaType Type { get; }
    
    /// <summary>
    /// Gets or sets the unique identifier for this file
    /// </summary>
    public Guid Uid { get; set; }
    /// <summary>
    /// Gets or sets the source file path
    /// </summary>
    public string SourceFilePath { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the target directory
    /// </summary>
    public string TargetDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the output file path
    /// </summary>
    public string? OutputFilePath { get; set; }
    /// <summary>
    /// Gets or sets the state of the file
    /// </summary>
    public FluxFileState State { get; set; }
    /// <summary>
    /// Gets or sets the original file size in bytes
    /// </summary>
    public long OriginalSize { get; set; }
    /// <summary>
    /// Gets or sets the final file size in bytes
    /// </summary>
    public long FinalSize { get; set; }
    /// <summary>
    /// Gets or sets the progress percentage (0-100)
    /// </summary>
    [JsonIgnore]
    public double Progress { get; set; } = 0;
    /// <summary>
    /// Gets or sets the error message if processing failed
    /// </summary>
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Gets or sets the output file format (e.g., "mkv", "mp4", "jpg", "png", "mp3", "flac")
    /// </summary>
    public string? OutputFormat { get; set; }
    /// <summary>
    /// Gets or sets the processor being used for this file
    /// </summary>
    public ProcessorType Processor { get; set; }
    /// <summary>
    /// Gets or sets the datetime the file was created
    /// </summary>
    public DateTime Created { get; set; }
    /// <summary>
    /// Gets or sets the datetime finished being processed
    /// </summary>
    public DateTime? Finished { get; set; }
}
