/*
 * Resolves the client's folders on Windows. The base directory comes from the environment variable
 * named in RuntimeConfig when it is non-empty, and otherwise from a folder under local application
 * data. The logs directory and the OpenVPN logs directory nest beneath it.
 */
using BrasaRia.Desktop.Infrastructure.Generated;
namespace BrasaRia.Desktop.Infrastructure.Config;
public static class WindowsClientPaths
{
    public static string BaseDirectory=>Environment.GetEnvironmentVariable(RuntimeConfig.BaseDirectoryEnvironmentVariable) is{Length:>0}dir?dir:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),RuntimeConfig.LocalAppDataFolder);
    public static string LogsDirectory=>Path.Combine(BaseDirectory,"logs");
    public static string OpenVpnLogsDirectory=>Path.Combine(LogsDirectory,"openvpn");
    /// <summary>
    /// Builds OpenVPN\bin\openvpn.exe under each of the ProgramFiles and ProgramFiles(x86)
    /// variables, skipping variables that are unset or empty.
    /// </summary>
    public static IEnumerable<string> GetOpenVpnExecutableCandidatePaths()=>new[]{"ProgramFiles","ProgramFiles(x86)"}.Select(Environment.GetEnvironmentVariable).Where(dir=>!string.IsNullOrEmpty(dir)).Select(dir=>Path.Combine(dir,"OpenVPN","bin","openvpn.exe"));
}
