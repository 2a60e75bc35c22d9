namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the severity level of a log entry.
/// Used to categorize and filter log messages by importance.
/// </summary>
public enum LogSeverity
{
    /// <summary>
    /// Debug-level messages for detailed diagnostic information.
    /// </summary>
    Debug,
    
    /// <summary>
    /// Informational messages about normal operation.
    /// </summary>
    Info,
    
    /// <summary>
    /// Warning messages indicating potential issues.
    /// </summary>
    Warning,
    
    /// <summary>
    /// Error messages indicating failures or problems.
    /// </summary>
    Error
}
