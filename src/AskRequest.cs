using System;

namespace Belvozo;

/// <summary>A connection waiting for the user's decision.</summary>
public sealed class AskRequest
{
    /// <summary>
    /// Has no default, so every creator must set it in the initializer.
    /// </summary>
    public AppEntry App { get; init; } = null!;
    public string RemoteAddress { get; init; } = "";
    public int RemotePort { get; init; }
    public string Protocol { get; init; } = "";
    /// <summary>
    /// Defaults to local time at creation.
    /// </summary>
    public DateTime Time { get; init; } = DateTime.Now;
}
