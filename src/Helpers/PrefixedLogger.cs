/*
 * Wraps another logger so each message written through it, with or without a file Uid, reaches the
 * inner logger as "[prefix] message". For example, prefix Drop and "ready" give "[Drop] ready".
 */
using PelreZo.Flux.Interfaces;
using PelreZo.Flux.Models;

namespace PelreZo.Flux.Helpers;

/// <summary>
/// Logger that hands every message to another logger with "[prefix] " in front of it
/// </summary>
public class PrefixedLogger(ILogger inner, string prefix) : ILogger
{
    private string P(string message) => $"[{prefix}] {message}";

    public void ILog(string message) => inner.ILog(P(message));
    public void ILog(string message, Guid uid) => inner.ILog(P(message), uid);
    public void DLog(string message) => inner.DLog(P(message));
    public void DLog(string message, Guid uid) => inner.DLog(P(message), uid);
    public void WLog(string message) => inner.WLog(P(message));
    public void WLog(string message, Guid uid) => inner.WLog(P(message), uid);
    public void ELog(string message) => inner.ELog(P(message));
    public void ELog(string message, Guid uid) => inner.ELog(P(message), uid);
    /// <summary>
    /// Reads pass straight to the inner logger, so tails and file logs are not filtered by this
    /// prefix.
    /// </summary>
    public IReadOnlyList<LogMessage> GetTail(int length = 50) => inner.GetTail(length);
    public string GetFileLog(Guid uid) => inner.GetFileLog(uid);
}
