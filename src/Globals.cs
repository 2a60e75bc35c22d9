using System;
using System.Net.Sockets;

namespace PelreZo.Flux;

/// <summary>
/// Process-wide constants. ClientId is read once, at type initialisation, from the machine name.
/// </summary>
public class Globals
{
    /// <summary>
    /// The current version
    /// </summary>
    public const string Version = "26.09.07.7629";
    /// <summary>
    /// Gets the Client ID
    /// </summary>
    public static readonly string ClientId = Environment.MachineName;
}
