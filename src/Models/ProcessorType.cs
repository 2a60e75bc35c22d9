namespace PelreZo.Flux.Models;

/// <summary>
/// Represents the type of processor/agent that executes file processing.
/// </summary>
public enum ProcessorType
{
    /// <summary>
    /// The file is being processed locally via drag and drop or convert page.
    /// </summary>
    Local,
    
    /// <summary>
    /// The file is being processed remotely by the PelreZo Agent.
    /// </summary>
    PelreZo
}
