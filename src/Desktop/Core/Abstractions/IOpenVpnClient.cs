/*
 * Defines the operations an OpenVPN client provides: preparing the client, connecting with a
 * profile config, waiting for the tunnel to come up, disconnecting by profile id, and checking or
 * stopping its runtime process.
 */
using BrasaRia.Desktop.Core.Models;
namespace BrasaRia.Desktop.Core.Abstractions;
public interface IOpenVpnClient
{
    string? LastConnectedProfile{get;}
    Task<OperationResult> EnsureClientReadyAsync(CancellationToken cancellationToken);
    Task<OperationResult> ConnectAsync(VpnServer server,string ovpnConfig,CancellationToken cancellationToken);
    Task<OperationResult> DisconnectAsync(string profileId,CancellationToken cancellationToken);
    Task<bool> WaitForConnectionEstablishedAsync(string profileId,CancellationToken cancellationToken);
    bool IsRuntimeProcessRunning();
    void ShutdownOwnedProcess();
}
