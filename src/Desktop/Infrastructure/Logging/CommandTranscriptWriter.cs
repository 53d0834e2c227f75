/*
 * Appends each line to a file named name.log in the OpenVPN logs directory. A per-instance lock
 * serializes the writes, and the directory is created on every call.
 */
using BrasaRia.Desktop.Infrastructure.Config;
namespace BrasaRia.Desktop.Infrastructure.Logging;
public sealed class CommandTranscriptWriter
{
    private readonly object sync=new();
    public void Append(string name,string line)
    {
        lock(sync){Directory.CreateDirectory(WindowsClientPaths.OpenVpnLogsDirectory);File.AppendAllText(Path.Combine(WindowsClientPaths.OpenVpnLogsDirectory,name+".log"),line+"\n");}
    }
}
