using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
namespace BrasaRia.NativeEngine.Tests;
// Starts the built engine as the front end does and speaks its protocol: one JSON object a line.
sealed class Engine:IDisposable
{
    public static readonly string Stubs=Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"../../../../stubs"));
    public readonly string Dir;
    public readonly Process Process;
    public readonly List<JsonElement> Events=new();
    readonly BlockingCollection<JsonElement> lines=new();
    long id;
    public Engine(string? dir=null,string arguments="",params (string,string)[] environment)
    {
        Dir=dir??Path.Combine(Path.GetTempPath(),"brasaria-test-"+Guid.NewGuid().ToString("N"));
        var info=new ProcessStartInfo("mono","\""+Path.Combine(AppContext.BaseDirectory,"BrasaRia.NativeEngine.exe")+"\" "+arguments){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true};
        info.EnvironmentVariables["BRASARIA_V2_DATA_DIR"]=Dir;
        info.EnvironmentVariables["PATH"]=Stubs+":"+Environment.GetEnvironmentVariable("PATH");
        info.EnvironmentVariables["SCHTASKS_DIR"]=Path.Combine(Dir,"schtasks");
        info.EnvironmentVariables["ProgramFiles"]=Stubs;
        foreach(var (name,value) in environment)info.EnvironmentVariables[name]=value;
        Process=Process.Start(info)!;
        Process.OutputDataReceived+=(_,e)=>{if(e.Data!=null)lines.Add(JsonDocument.Parse(e.Data).RootElement);else lines.CompleteAdding();};
        Process.BeginOutputReadLine();
    }
    public void Send(string line){Process.StandardInput.WriteLine(line);Process.StandardInput.Flush();}
    public JsonElement Call(string method,object? args=null)
    {
        var request=++id;Send(JsonSerializer.Serialize(new{id=request,method,args=args??new{}}));
        while(true){var line=Next();if(line.TryGetProperty("id",out var answer)&&answer.GetInt64()==request)return line;}
    }
    public JsonElement Value(string method,object? args=null)=>Call(method,args).GetProperty("value");
    public string Error(string method,object? args=null)=>Call(method,args).GetProperty("error").GetString()!;
    public JsonElement Next(int seconds=60)
    {
        Assert.True(lines.TryTake(out var line,TimeSpan.FromSeconds(seconds)),"the engine answered nothing");
        if(line.TryGetProperty("eventName",out _))Events.Add(line.GetProperty("value"));
        return line;
    }
    public JsonElement WaitFor(string state,int seconds=60)
    {
        while(true){var line=Next(seconds);if(line.TryGetProperty("eventName",out var name)&&line.GetProperty("value").GetProperty("state").GetString()==state)return line.GetProperty("value");}
    }
    public string[] States=>Events.Select(e=>e.GetProperty("state").GetString()!).ToArray();
    public void Dispose()
    {
        try{Process.StandardInput.Close();}catch(IOException){}
        if(!Process.WaitForExit(30000))Process.Kill();
        if(Directory.Exists(Dir))Directory.Delete(Dir,true);
    }
}
