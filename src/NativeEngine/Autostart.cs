/*
 * Manages a scheduled task named BrasaRia through schtasks.exe. Set either creates a logon task
 * that runs BrasaRia.exe from the application directory at the highest run level, or deletes the
 * task. It then reports whether the task exists, where a query exit code of 0 means present.
 */
using System.Diagnostics;
namespace BrasaRia.NativeEngine;
internal static class Autostart
{
    private const string TaskName="BrasaRia";
    private static int Schtasks(string arguments)
    {
        using var process=Process.Start(new ProcessStartInfo("schtasks.exe",arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can block
        // the child.
        var error=process.StandardError.ReadToEndAsync();process.StandardOutput.ReadToEnd();error.Wait();process.WaitForExit();
        return process.ExitCode;
    }
    public static bool Read()=>Schtasks("/Query /TN "+TaskName)==0;
    public static bool Set(bool enabled)
    {
        Schtasks(enabled?"/Create /F /TN "+TaskName+" /SC ONLOGON /RL HIGHEST /TR \"\\\""+Path.Combine(AppContext.BaseDirectory,"BrasaRia.exe")+"\\\"\"":"/Delete /F /TN "+TaskName);
        return Read();
    }
    public static void RemoveInstalledTasks()=>Schtasks("/Delete /F /TN "+TaskName);
}
