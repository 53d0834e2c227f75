/*
 * Plain data for one VPN server: its id, name, address and configuration payload.
 */
namespace BrasaRia.Desktop.Core.Models;
public sealed class VpnServer
{
    public string Id{get;set;}="";
    public string Name{get;set;}="";
    public string IpAddress{get;set;}="";
    public string ConfigPayload{get;set;}="";
}
