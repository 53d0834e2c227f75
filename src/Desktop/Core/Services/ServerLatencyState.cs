/*
 * Enumerations for a server's latency probe outcome and its signal strength level.
 */
namespace BrasaRia.Desktop.Core.Services;
public enum ServerLatencyState
{
    Pending=0,
    Reachable=1,
    Unreachable=2,
}
public enum ServerSignalStrength
{
    Low=0,
    Medium=1,
    Normal=2,
    Full=3,
}
