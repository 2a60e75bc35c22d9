using PelreZo.Flux.Models;

namespace PelreZo.Flux.Interfaces;

/// <summary>
/// Logger interface
/// </summary>
public interface ILogger
{
    #region I-Messages (Information)
    /// <summary>
    /// Logs an information message
    /// </summary>
    /// <param name="message">The message to log</param>
    public void ILog(string message);

    /// <summary>
    /// Logs an information message to the file specified by the uid
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="uid">The UID of the revision ID to log to holding the file log</param>
    public void ILog(string message, Guid uid);
    #endregion
    #region D-Messages (Debug)
    /// <summary>
    /// Logs a debug message
    /// </summary>
    /// <param name="message">The message to log</param>
    public void DLog(string message);

    /// <summary>
    /// Logs a debug message to the file specified by the uid
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="uid">The UID of the revision ID to log to holding the file log</param>
    public void DLog(string message, Guid uid);
    #endregion
    #region W-Messages (Warnings)
    /// <summary>
    /// Logs a warning message
    /// </summary>
    /// <param name="message">The message to log</param>
    public void WLog(string message);

    /// <summary>
    /// Logs a warning message to the file specified by the uid
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="uid">The UID of the revision ID to log to holding the file log</param>
    public void WLog(string message, Guid uid);
    #endregion
    #region E-Messages (Errors)
    /// <summary>
    /// Logs an error message
    /// </summary>
    /// <param name="message">The message to log</param>
    public void ELog(string message);

    /// <summary>
    /// Logs an error message to the file specified by the uid
    /// </summary>
    /// <param name="message">The message to log</param>
    /// <param name="uid">The UID of the revision ID to log to holding the file log</param>
    public void ELog(string message, Guid uid);
    #endregion

    /// <summary>
    /// Gets the last log entries 
    /// </summary>
    /// <param name="length">the number of log entries</param>
    /// <returns>the last log entries if there was any</returns>
    IReadOnlyList<LogMessage> GetTail(int length = 50);
    /// <summary>
    /// Gets a specific log
    /// </summary>
    /// <param name="uid">the unique identifier for the file</param>
    /// <returns>the file entries if there was any</returns>
    string GetFileLog(Guid uid);
}
