/*
 * Compile-time constants for the API base URL and app key, the local data folder names and the
 * data-directory environment variable names, each with a current and a legacy variant.
 */
namespace BrasaRia.Desktop.Infrastructure.Generated;
internal static class RuntimeConfig
{
    public const string ApiBaseUrl="";
    public const string AppApiKey="";
    public const string LocalAppDataFolder="BrasaRia-v2";
    public const string LegacyLocalAppDataFolder="BrasaRia-v2";
    public const string BaseDirectoryEnvironmentVariable="BRASARIA_V2_DATA_DIR";
    public const string LegacyBaseDirectoryEnvironmentVariable="BRASARIA_V2_DATA_DIR";
}
