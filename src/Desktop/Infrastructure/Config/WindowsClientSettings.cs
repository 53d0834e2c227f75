/*
 * Holds the configured OpenVPN executable path, which is empty until set.
 */
namespace BrasaRia.Desktop.Infrastructure.Config;
public sealed class WindowsClientSettings
{
    public string OpenVpnExecutablePath{get;set;}="";
}
