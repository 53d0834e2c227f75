/*
 * Runs the VPN connection lifecycle as a small state machine on top of OpenVpnProcessClient.
 * Connect starts ConnectCore and records its task and cancellation source under a lock. Disconnect
 * cancels that source and awaits the connect task before tearing the tunnel down, so teardown
 * never overlaps a connect that is still running. Every state change goes through Set, which
 * increments the revision, logs the phase and raises Changed with a fresh Status snapshot.
 * CheckProcess turns a "connected" state into "failed" when the runtime process has gone away.
 */
using BrasaRia.Desktop.Core.Models;
using BrasaRia.Desktop.Infrastructure.Config;
using BrasaRia.Desktop.Infrastructure.Logging;
using BrasaRia.Desktop.Infrastructure.Vpn;
using System.Security.Principal;
using System.Text.RegularExpressions;
namespace BrasaRia.NativeEngine;
internal sealed class VpnRuntime
{
    private readonly object sync=new();
    private readonly OpenVpnProcessClient client;
    private CancellationTokenSource? connecting;
    private Task connection=Task.CompletedTask;
    private Task<object>? stopping;
    /// <summary>
    /// The revision increases on every Set, so consumers can order snapshots and discard stale
    /// ones.
    /// </summary>
    private string state="disconnected";private long revision;private string? serverId,failure;
    public event Action<object>? Changed;
    public VpnRuntime()
    {
        // Uses the first candidate OpenVPN path that exists on disk.
        var executable=WindowsClientPaths.GetOpenVpnExecutableCandidatePaths().FirstOrDefault(File.Exists)??"";
        client=new(new WindowsClientSettings{OpenVpnExecutablePath=executable},new EncryptedLog(),new CommandTranscriptWriter());
    }
    /// <summary>
    /// Reads the fields under the lock so revision, state, server id and failure always come from
    /// the same update.
    /// </summary>
    public object Status{get{lock(sync)return new{revision,state,serverId,failure};}}
    private void Set(string phase,string?id,string?error=null)
    {
        lock(sync){revision++;state=phase;serverId=id;failure=error;}
        // Changed may run under the lock when Set is called from CheckProcess, so handlers should
        // not block.
        EncryptedLog.Write("status",phase+(error==null?"":":"+error));Changed?.Invoke(Status);
    }
    private object Result(string? error=null)=>new{status=Status,error};
    public async Task<string> Permission(bool request=false)
    {
        var admin=new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        // A process without administrator rights returns "required" without touching the client.
        // Without request, the check only confirms the executable exists; with request, the client
        // is asked to get ready.
        if(!admin)return"required";if(!request)return WindowsClientPaths.GetOpenVpnExecutableCandidatePaths().Any(File.Exists)?"granted":"unavailable";
        return(await client.EnsureClientReadyAsync(CancellationToken.None)).Success?"granted":"unavailable";
    }
    public Task<object> Connect(string id,string profile)
    {
        lock(sync)
        {
            // Rejects the call while a disconnect is pending, a connect task is still running, or
            // the state is already connected.
            if((stopping!=null&&!stopping.IsCompleted)||!connection.IsCompleted||state is"connected" or"reconnecting")return Task.FromResult(Result("operation_in_progress"));
            // The id must be 1 to 128 characters from letters, digits, "_", "." and "-". The
            // profile must be at most 524,288 characters and contain a line that is only "client",
            // with surrounding whitespace allowed.
            if(!Regex.IsMatch(id,@"^[A-Za-z0-9_.-]{1,128}$")||profile.Length>512*1024||!Regex.IsMatch(profile,@"(?m)^\s*client\s*$"))return Task.FromResult(Result("invalid_profile"));
            // Storing the source and the task in the same locked step lets Disconnect both cancel
            // and await this attempt.
            connecting=new CancellationTokenSource();var task=ConnectCore(id,profile,connecting.Token);connection=task;return task;
        }
    }
    private async Task<object> ConnectCore(string id,string profile,CancellationToken token)
    {
        Set("connecting",id);
        try
        {
            if(await Permission(true)!="granted"){Set("failed",id,"permission_required");return Result("permission_required");}
            // The server is built from the id alone, because the profile text is passed to
            // ConnectAsync separately.
            var server=new VpnServer{Id=id,Name=id,IpAddress="",ConfigPayload=""};
            var connect=await client.ConnectAsync(server,profile,token);token.ThrowIfCancellationRequested();
            // The token is checked before throwing, so a cancelled wait ends as "cancelled" rather
            // than "connect_failed".
            if(!connect.Success||!await client.WaitForConnectionEstablishedAsync(id,token)){token.ThrowIfCancellationRequested();throw new IOException("Tunnel establishment failed");}
            token.ThrowIfCancellationRequested();Set("connected",id);return Result();
        }
        catch(OperationCanceledException){client.ShutdownOwnedProcess();Set("disconnected",null);return Result("cancelled");}
        catch{client.ShutdownOwnedProcess();EncryptedLog.ArchiveRuntimeLogs();Set("failed",id,"connect_failed");return Result("connect_failed");}
    }
    public Task<object> Disconnect()
    {
        // Concurrent Disconnect calls share the same pending task instead of starting a second
        // teardown.
        lock(sync){if(stopping!=null&&!stopping.IsCompleted)return stopping;connecting?.Cancel();stopping=DisconnectCore();return stopping;}
    }
    private async Task<object> DisconnectCore()
    {
        // Falls back to the client's last connected profile. If neither is known, the status shows
        // "pending".
        var id=serverId??client.LastConnectedProfile;Set("disconnecting",id??"pending");
        // Awaiting the connect task first lets a cancelled connect finish its own cleanup. The
        // step fails if the runtime process is still running after shutdown.
        try{await connection;if(id!=null)await client.DisconnectAsync(id,CancellationToken.None);client.ShutdownOwnedProcess();if(client.IsRuntimeProcessRunning()){Set("failed",id,"disconnect_failed");return Result("disconnect_failed");}EncryptedLog.ArchiveRuntimeLogs();Set("disconnected",null);return Result();}
        catch{client.ShutdownOwnedProcess();Set("failed",id,"disconnect_failed");return Result("disconnect_failed");}
    }
    /// <summary>
    /// Only a "connected" state is checked. A process that is gone is reported as "connect_failed",
    /// and its logs are archived.
    /// </summary>
    public void CheckProcess(){lock(sync){if(state=="connected"&&!client.IsRuntimeProcessRunning()){EncryptedLog.ArchiveRuntimeLogs();Set("failed",serverId,"connect_failed");}}}
}
