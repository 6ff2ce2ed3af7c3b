/*
 * Plain record of one blocked outbound connection attempt: process, executable, remote endpoint,
 * protocol and time.
 */
using System;

namespace Belvozo.Services;

/// <summary>One blocked outbound connection attempt.</summary>
public sealed class BlockedAttempt
{
    public int Pid;
    public int RemotePort;
    public DateTime Time;
    public string ExePath = "";
    public string RemoteAddress = "";
    public string Protocol = "";
}
