using System.Diagnostics;
namespace BrasaRia.NativeEngine.Tests;
// A real OpenVPN server on 127.0.0.1 (tests/vpn-server.sh); the engine finds Debian's openvpn through stubs/.
public sealed class VpnServer:IDisposable
{
    public readonly string Dir=Path.Combine(Path.GetTempPath(),"brasaria-vpn-"+Guid.NewGuid().ToString("N"));
    public readonly string Profile;
    readonly Process server;
    public VpnServer()
    {
        var output=new TaskCompletionSource<bool>();
        server=Process.Start(new ProcessStartInfo("sh",Path.Combine(AppContext.BaseDirectory,"../../../vpn-server.sh")+" "+Dir+" "+new Random().Next(20000,40000)){UseShellExecute=false,RedirectStandardOutput=true})!;
        server.OutputDataReceived+=(_,e)=>{if(e.Data?.Contains("Initialization Sequence Completed")!=false)output.TrySetResult(e.Data!=null);};
        server.BeginOutputReadLine();
        Assert.True(output.Task.Wait(30000)&&output.Task.Result,"the OpenVPN server did not start");
        Profile=File.ReadAllText(Path.Combine(Dir,"client.ovpn"));
    }
    public void Dispose(){server.Kill();server.WaitForExit();Directory.Delete(Dir,true);}
}
public class VpnTests(VpnServer server):IClassFixture<VpnServer>
{
    static int[] OpenVpnChildren(Engine engine)
    {
        var pgrep=Process.Start(new ProcessStartInfo("pgrep","-P "+engine.Process.Id+" openvpn"){UseShellExecute=false,RedirectStandardOutput=true})!;
        var pids=pgrep.StandardOutput.ReadToEnd();pgrep.WaitForExit();
        return pids.Split(['\n'],StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    }

    [Fact]
    public void PermissionsNeedTheOpenVpnClient()
    {
        using(var engine=new Engine())
        {
            Assert.Equal("granted",engine.Value("vpn.getPermissions").GetString());
            Assert.Equal("granted",engine.Value("vpn.requestPermissions").GetString());
        }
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
        var connect=engine.Value("vpn.connect",new{serverId="test-1",profile=server.Profile});
        Assert.Equal(["connecting","connected"],engine.States);
        Assert.Equal("connected",connect.GetProperty("status").GetProperty("state").GetString());
        Assert.Null(connect.GetProperty("error").GetString());
        Assert.Equal("connected",engine.Value("vpn.getStatus").GetProperty("state").GetString());
        Assert.Equal("operation_in_progress",engine.Value("vpn.connect",new{serverId="test-1",profile=server.Profile}).GetProperty("error").GetString());
        Assert.Single(OpenVpnChildren(engine));
        engine.Events.Clear();
        Assert.Null(engine.Value("vpn.disconnect").GetProperty("error").GetString());
        Assert.Equal(["disconnecting","disconnected"],engine.States);
        Assert.Empty(OpenVpnChildren(engine));
        Assert.Empty(Directory.GetFiles(Path.Combine(engine.Dir,"logs","openvpn"),"*.log"));
    }

    [Fact]
    public void ATunnelWhoseProcessDiesFails()
    {
        using var engine=new Engine();
        Assert.Null(engine.Value("vpn.connect",new{serverId="test-1",profile=server.Profile}).GetProperty("error").GetString());
        Process.GetProcessById(OpenVpnChildren(engine).Single()).Kill();
        Assert.Equal("connect_failed",engine.WaitFor("failed",10).GetProperty("failure").GetString());
    }

    [Fact]
    public void RefusesAProfileWithoutClientAndFailsAsSoonAsOpenVpnExits()
    {
        using var engine=new Engine();
        Assert.Equal("invalid_profile",engine.Value("vpn.connect",new{serverId="test-1",profile=server.Profile.Replace("client\n","")}).GetProperty("error").GetString());
        var watch=Stopwatch.StartNew();
        Assert.Equal("connect_failed",engine.Value("vpn.connect",new{serverId="test-1",profile=server.Profile+"no-such-option\n"}).GetProperty("error").GetString());
        Assert.True(watch.Elapsed<TimeSpan.FromSeconds(20));
    }
}
