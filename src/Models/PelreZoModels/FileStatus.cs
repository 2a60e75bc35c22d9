namespace PelreZo.Flux.Models.PelreZoModels;

/// <summary>
/// Represents the processing status of a library file.
/// Used to track the state of files in the processing pipeline.
/// </summary>
public enum FileStatus
{
    /// <summary>
    /// File is on hold and will not be processed until manually released.
    /// </summary>
    OnHold = -3,
    
    /// <summary>
    /// File is disabled and will not be processed.
    /// </summary>
    Disabled = -2,
    
    /// <summary>
    /// File is outside the allowed processing schedule window.
    /// </summary>
    OutOfSchedule = -1,
    
    /// <summary>
    /// File has not been processed yet and is waiting in the queue.
    /// </summary>
    Unprocessed = 0,
    
    /// <summary>
    /// File has been successfully processed.
    /// </summary>
    Processed = 1,
    
    /// <summary>
    /// File is currently being processed by a worker.
    /// </summary>
    Processing = 2,
    
    /// <summary>
    /// File processing failed due to an error.
    /// </summary>
    ProcessingFailed = 4
}
