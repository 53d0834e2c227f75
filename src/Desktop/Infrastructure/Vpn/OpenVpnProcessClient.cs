/*
 * Runs OpenVPN as a single owned child process. ConnectAsync writes the profile to a file named
 * from the server id in the base directory, starts the executable with redirected output, and
 * returns as soon as the process starts. WaitForConnectionEstablishedAsync then waits up to 30
 * seconds on the shared completion source. An output line containing "Initialization Sequence
 * Completed" sets that source to true, and the process exiting sets it to false. Every output line
 * is also copied to a transcript named after the server id. DisconnectAsync kills the process and
 * deletes the last written config file.
 */
using System.Diagnostics;
using BrasaRia.Desktop.Core.Abstractions;
using BrasaRia.Desktop.Core.Models;
using BrasaRia.Desktop.Infrastructure.Config;
using BrasaRia.Desktop.Infrastructure.Logging;
namespace BrasaRia.Desktop.Infrastructure.Vpn;
public sealed class OpenVpnProcessClient(WindowsClientSettings settings,IAppLogger logger,CommandTranscriptWriter transcript):IOpenVpnClient
{
    private Process? process;private string? configPath;
    /// <summary>
    /// Replaced on every connect. Before any connect, nothing completes this initial instance, so a
    /// wait returns false after 30 seconds.
    /// </summary>
    private TaskCompletionSource<bool> established=new();
    public string? LastConnectedProfile{get;private set;}
    public Task<OperationResult> EnsureClientReadyAsync(CancellationToken cancellationToken)=>Task.FromResult(File.Exists(settings.OpenVpnExecutablePath)?new OperationResult(true):new(false,ErrorCode.VpnClientNotInstalled));
    public Task<OperationResult> ConnectAsync(VpnServer server,string ovpnConfig,CancellationToken cancellationToken)
    {
        // Stops any earlier tunnel first, so at most one owned process exists.
        ShutdownOwnedProcess();
        // The handlers capture this local instance, so events from an older process cannot
        // complete a newer connect's source. Running continuations asynchronously keeps awaiting
        // code off the event threads.
        var ready=established=new(TaskCreationOptions.RunContinuationsAsynchronously);
        Directory.CreateDirectory(WindowsClientPaths.BaseDirectory);
        configPath=Path.Combine(WindowsClientPaths.BaseDirectory,server.Id+".ovpn");File.WriteAllText(configPath,ovpnConfig);
        var started=new Process{StartInfo=new(settings.OpenVpnExecutablePath,"--config \""+configPath+"\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true},EnableRaisingEvents=true};
        DataReceivedEventHandler output=(_,e)=>{if(e.Data==null)return;transcript.Append(server.Id,e.Data);if(e.Data.Contains("Initialization Sequence Completed"))ready.TrySetResult(true);};
        started.OutputDataReceived+=output;started.ErrorDataReceived+=output;
        started.Exited+=(_,_)=>{logger.Info("OpenVPN exited");ready.TrySetResult(false);};
        try{started.Start();}
        catch(Exception ex){logger.Error("OpenVPN could not start",ex);started.Dispose();return Task.FromResult(new OperationResult(false,ErrorCode.VpnClientNotInstalled));}
        started.BeginOutputReadLine();started.BeginErrorReadLine();
        process=started;LastConnectedProfile=server.Id;logger.Info("OpenVPN started");
        return Task.FromResult(new OperationResult(true));
    }
    public async Task<bool> WaitForConnectionEstablishedAsync(string profileId,CancellationToken cancellationToken)
    {
        var done=await Task.WhenAny(established.Task,Task.Delay(TimeSpan.FromSeconds(30),cancellationToken));
        // If the token fires, the delay ends early and this throws instead of returning false.
        cancellationToken.ThrowIfCancellationRequested();
        return done==established.Task&&established.Task.Result;
    }
    public Task<OperationResult> DisconnectAsync(string profileId,CancellationToken cancellationToken)
    {
        ShutdownOwnedProcess();
        if(configPath!=null)File.Delete(configPath);
        return Task.FromResult(new OperationResult(true));
    }
    public bool IsRuntimeProcessRunning(){try{return process is{HasExited:false};}catch{return false;}}
    public void ShutdownOwnedProcess()
    {
        var owned=process;process=null;if(owned==null)return;
        try{if(!owned.HasExited){owned.Kill();owned.WaitForExit();}owned.Dispose();}catch{}
    }
}
