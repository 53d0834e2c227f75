/*
 * Error categories with fixed numeric values covering network, API, configuration, permission,
 * driver, timeout and cleanup failures.
 */
namespace BrasaRia.Desktop.Core.Models;
public enum ErrorCode
{
    None=0,
    NoInternet=1,
    ApiUnauthorized=2,
    ApiUnavailable=3,
    ServerConfigInvalid=4,
    VpnClientNotInstalled=5,
    VpnPermissionDenied=6,
    ConnectTimeout=7,
    TlsVerifyFailed=8,
    UnknownRuntimeError=9,
    VpnDriverUnavailable=10,
    VpnDriverRestartRequired=11,
    VpnCleanupFailed=12,
}
