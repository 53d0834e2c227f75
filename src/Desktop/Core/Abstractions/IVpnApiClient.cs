/*
 * Contract for fetching the list of VPN servers asynchronously.
 */
using BrasaRia.Desktop.Core.Models;
namespace BrasaRia.Desktop.Core.Abstractions;
public interface IVpnApiClient
{
    Task<IReadOnlyList<VpnServer>> FetchServersAsync(CancellationToken cancellationToken);
}
