/*
 * Launches the engine in a fresh temporary data directory and exchanges newline-delimited JSON
 * with it. The reader thread parses each output line into a blocking queue, and Next drains that
 * queue with a timeout, recording the state of each vpnStatus event in States. Call sends a
 * request with an incrementing id and reads until the matching answer arrives. Dispose closes
 * stdin, waits up to 30 seconds before killing the process, and deletes the data directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
namespace BrasaRia.NativeEngine.Tests;
// Starts the built engine under Mono as the front end does, with stubs/ first on PATH, and speaks its protocol.
sealed class Engine:IDisposable
{
    public static readonly string Stubs=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../../stubs"));
    public readonly string Dir;
    public readonly Process Process;
    public readonly List<string> States=new();
    readonly BlockingCollection<JsonElement> lines=new();
    long id;
    public Engine(string? dir=null,string arguments="",params (string,string)[] environment)
    {
        Dir=dir??Path.Combine(Path.GetTempPath(),"brasaria-test-"+Guid.NewGuid().ToString("N"));
        var info=new ProcessStartInfo("mono",Path.Combine(AppContext.BaseDirectory,"BrasaRia.NativeEngine.exe")+" "+arguments){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true};
        // The schtasks stub gets a folder inside the data directory, and ProgramFiles points at
        // stubs so the engine's OpenVPN lookup searches there. The caller's pairs come last and
        // override these defaults.
        foreach(var (name,value) in new[]{("BRASARIA_V2_DATA_DIR",Dir),("PATH",Stubs+":"+Environment.GetEnvironmentVariable("PATH")),("SCHTASKS_DIR",Dir+"/schtasks"),("ProgramFiles",Stubs)}.Concat(environment))info.EnvironmentVariables[name]=value;
        Process=Process.Start(info)!;
        Process.OutputDataReceived+=(_,e)=>{if(e.Data!=null)lines.Add(JsonDocument.Parse(e.Data).RootElement);};
        Process.BeginOutputReadLine();
    }
    public void Send(string line){Process.StandardInput.WriteLine(line);Process.StandardInput.Flush();}
    public JsonElement Call(string method,object? args=null)
    {
        Send(JsonSerializer.Serialize(new{id=++id,method,args=args??new{}}));
        // Events and answers to earlier requests are skipped; only the id decides a match.
        while(true){var line=Next();if(line.TryGetProperty("id",out var answer)&&answer.GetInt64()==id)return line;}
    }
    public JsonElement Value(string method,object? args=null)=>Call(method,args).GetProperty("value");
    public string? Error(string method,object? args=null)=>Call(method,args).GetProperty("error").GetString();
    // The next line; a vpnStatus event's value is kept in States and returned.
    public JsonElement Next(int seconds=60)
    {
        Assert.True(lines.TryTake(out var line,TimeSpan.FromSeconds(seconds)),"the engine answered nothing");
        if(!line.TryGetProperty("eventName",out _))return line;
        States.Add(line.GetProperty("value").GetProperty("state").GetString()!);return line.GetProperty("value");
    }
    /// <summary>
    /// Non-matching lines are discarded, and every Next restarts the timeout, so the total wait can
    /// exceed the given seconds.
    /// </summary>
    public JsonElement WaitFor(string state,int seconds=60){while(true){var line=Next(seconds);if(line.TryGetProperty("state",out var s)&&s.GetString()==state)return line;}}
    public void Dispose()
    {
        Process.StandardInput.Close();
        if(!Process.WaitForExit(30000))Process.Kill();
        if(Directory.Exists(Dir))Directory.Delete(Dir,true);
    }
}
