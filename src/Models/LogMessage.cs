namespace PelreZo.Flux.Models;

/// <summary>
/// Represents a log message from FFmpeg or other processing tools
/// </summary>
public class LogMessage
{
    /// <summary>
    /// Gets or sets the timestamp when the message was logged
    /// </summary>
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Gets or sets the log severity level (Info, Warning, Error)
    /// </summary>
    public LogSeverity Severity { get; set; } 
    /// <summary>
    /// Gets or sets the log message text
    /// </summary>
    public string Message { get; set; }= string.Empty;
}
