/*
 * Tests the engine's VPN methods against a real OpenVPN server, started once per test class by a
 * shell script on a random port from 20000 to 39999. The fixture waits up to 30 seconds for the
 * server's initialization line, then reads the client profile the script writes. The tests cover
 * permission reporting, refusing a second connect while one is active, the order of reported
 * states, and cleanup of child processes and transcripts. They also cover failure when openvpn
 * dies or rejects its options.
 */
using System.Diagnostics;
using System.Text.Json;
namespace BrasaRia.NativeEngine.Tests;
// A real OpenVPN server on 127.0.0.1 (tests/vpn-server.sh) for the engine's real openvpn client.
public sealed class VpnServer:IDisposable
{
    public readonly string Dir=Path.Combine(Path.GetTempPath(),"brasaria-vpn-"+Guid.NewGuid().ToString("N"));
    public readonly string Profile;
    readonly Process server;
    public VpnServer()
    {
        var started=new TaskCompletionSource<bool>();
        server=Process.Start(new ProcessStartInfo("sh",Path.Combine(AppContext.BaseDirectory,"../../../vpn-server.sh")+" "+Dir+" "+new Random().Next(20000,40000)){UseShellExecute=false,RedirectStandardOutput=true})!;
        // A null line means output ended. The source then completes with false, and the assert
        // reports a failed start instead of hanging.
        server.OutputDataReceived+=(_,e)=>{if(e.Data?.Contains("Initialization Sequence Completed")!=false)started.TrySetResult(e.Data!=null);};
        server.BeginOutputReadLine();
        Assert.True(started.Task.Wait(30000)&&started.Task.Result,"the OpenVPN server did not start");
        Profile=File.ReadAllText(Path.Combine(Dir,"client.ovpn"));
    }
    public void Dispose(){server.Kill();server.WaitForExit();Directory.Delete(Dir,true);}
}
public class VpnTests(VpnServer server):IClassFixture<VpnServer>
{
    static int[] OpenVpnChildren(Engine engine)
    {
        // pgrep -P lists only the engine's direct children named openvpn, one id per line.
        var pgrep=Process.Start(new ProcessStartInfo("pgrep","-P "+engine.Process.Id+" openvpn"){UseShellExecute=false,RedirectStandardOutput=true})!;
        return pgrep.StandardOutput.ReadToEnd().Split(['\n'],StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    }
    string? Connect(Engine engine,string profile)=>engine.Value("vpn.connect",new{serverId="test-1",profile}).GetProperty("error").GetString();

    [Fact]
    public void PermissionsNeedTheOpenVpnClient()
    {
        using(var engine=new Engine())
        {
            Assert.Equal("granted",engine.Value("vpn.getPermissions").GetString());
            Assert.Equal("granted",engine.Value("vpn.requestPermissions").GetString());
        }
        // With ProgramFiles pointed at the temp folder, the executable lookup misses, and both
        // methods report unavailable.
        using(var engine=new Engine(environment:("ProgramFiles",Path.GetTempPath())))
        {
            Assert.Equal("unavailable",engine.Value("vpn.getPermissions").GetString());
            Assert.Equal("unavailable",engine.Value("vpn.requestPermissions").GetString());
        }
    }

    [Fact]
    public void ConnectsAndDisconnectsThroughOpenVpn()
    {
        using var engine=new Engine();
        // Sent with id 0 without waiting, so the next connect arrives while this one is still
        // running.
        engine.Send(JsonSerializer.Serialize(new{id=0,method="vpn.connect",args=new{serverId="test-1",profile=server.Profile}}));
        Assert.Equal("operation_in_progress",Connect(engine,server.Profile));
        engine.WaitFor("connected");
        // The line after the connected status is the first connect's answer, and its error is
        // null.
        Assert.Equal(JsonValueKind.Null,engine.Next().GetProperty("value").GetProperty("error").ValueKind);
        Assert.Equal(["connecting","connected"],engine.States);
        Assert.Equal("connected",engine.Value("vpn.getStatus").GetProperty("state").GetString());
        Assert.Equal("operation_in_progress",Connect(engine,server.Profile));
        Assert.Single(OpenVpnChildren(engine));
        Assert.Null(engine.Value("vpn.disconnect").GetProperty("error").GetString());
        Assert.Equal(["connecting","connected","disconnecting","disconnected"],engine.States);
        Assert.Empty(OpenVpnChildren(engine));
        // After disconnect, logs/openvpn must hold no .log transcripts.
        Assert.Empty(Directory.GetFiles(Path.Combine(engine.Dir,"logs","openvpn"),"*.log"));
    }

    [Fact]
    public void ATunnelWhoseProcessDiesFails()
    {
        using var engine=new Engine();
        Assert.Null(Connect(engine,server.Profile));
        Process.GetProcessById(OpenVpnChildren(engine).Single()).Kill();
        Assert.Equal("connect_failed",engine.WaitFor("failed",10).GetProperty("failure").GetString());
    }

    [Fact]
    public void RefusesAProfileWithoutClientAndFailsAsSoonAsOpenVpnExits()
    {
        using var engine=new Engine();
        // Removing the client line makes the profile invalid.
        Assert.Equal("invalid_profile",Connect(engine,server.Profile.Replace("client\n","")));
        var watch=Stopwatch.StartNew();
        // An unknown option makes openvpn exit at once. The 20-second bound checks that the
        // failure follows that exit rather than a timeout.
        Assert.Equal("connect_failed",Connect(engine,server.Profile+"no-such-option\n"));
        Assert.True(watch.Elapsed<TimeSpan.FromSeconds(20));
    }
}
