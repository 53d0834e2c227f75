/*
 * End-to-end checks of the engine's request methods, each test using its own engine and temporary
 * data directory. They cover tolerance of bad input, diagnostics and preferences encrypted with
 * DPAPI for the current user, the formats of license and recovery codes, latency probing,
 * autostart through the schtasks stub, and opening a checkout URL through a script set as BROWSER.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace BrasaRia.NativeEngine.Tests;
public class EngineTests
{
    [Fact]
    public void SkipsBadLinesAnswersUnknownMethodsWithAnErrorAndStopsWhenStdinCloses()
    {
        using var engine=new Engine();
        engine.Send("not json");
        // The getStatus answer still arriving shows that the unparseable line did not stop the
        // engine.
        Assert.Equal("disconnected",engine.Value("vpn.getStatus").GetProperty("state").GetString());
        Assert.Equal("native_error",engine.Error("no.such.method"));
        engine.Process.StandardInput.Close();
        // Closing stdin must make the engine send a final disconnected status before it exits.
        engine.WaitFor("disconnected");
        Assert.True(engine.Process.WaitForExit(10000));
    }

    [Fact]
    public void LogDiagnosticWritesAnEncryptedRedactedEntry()
    {
        using var engine=new Engine();
        Assert.Equal(JsonValueKind.Null,engine.Value("logDiagnostic",new{message="login password=hunter2"}).ValueKind);
        var log=File.ReadAllLines(Path.Combine(engine.Dir,"logs","diagnostics.dpapi.jsonl"));
        // Each log line is base64 of DPAPI-protected JSON, and the password value inside must
        // appear redacted.
        Assert.Contains("login password=[redacted]",log.Select(line=>JsonDocument.Parse(ProtectedData.Unprotect(Convert.FromBase64String(line),null,DataProtectionScope.CurrentUser)).RootElement.GetProperty("message").GetString()));
    }

    [Fact]
    public void PreferencesAreSavedEncryptedAndReadBack()
    {
        using var engine=new Engine();
        Assert.Equal("{}",engine.Value("readPreferences").GetRawText());
        engine.Value("savePreferences",new{theme="dark-secret"});
        Assert.Equal("dark-secret",engine.Value("readPreferences").GetProperty("theme").GetString());
        Assert.DoesNotContain("dark-secret",File.ReadAllText(Path.Combine(engine.Dir,"preferences.dpapi")));
    }

    [Fact]
    public void BillingKeepsOnlyAWellFormedLicenseCode()
    {
        using var engine=new Engine();
        var code=engine.Value("randomCode").GetString()!;
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}(-[A-HJ-NP-Z2-9]{4}){3}$",code);
        engine.Value("saveBilling",new{licenseCode=code});
        Assert.Equal(code,engine.Value("readBilling").GetProperty("licenseCode").GetString());
        // The lower-cased code breaks the upper-case-only format, so saveBilling must refuse it.
        Assert.Equal("native_error",engine.Error("saveBilling",new{licenseCode=code.ToLowerInvariant()}));
        var id=engine.Value("randomId").GetString()!;
        Assert.True(Guid.TryParse(id,out _));
        Assert.NotEqual(id,engine.Value("randomId").GetString());
    }

    [Fact]
    public void ProbeLatencyPingsAnAddressAndRefusesANonAddress()
    {
        using var engine=new Engine();
        Assert.Equal(JsonValueKind.Number,engine.Value("probeLatency",new{ip="127.0.0.1"}).ValueKind);
        Assert.Equal("native_error",engine.Error("probeLatency",new{ip="not-an-ip"}));
    }

    [Fact]
    public void CopyRecoveryCopiesOnlyAWellFormedCode()
    {
        using var engine=new Engine();
        Assert.Equal(JsonValueKind.Null,engine.Value("copyRecovery",new{value="ABCD-EFGH-JKLM-2345"}).ValueKind);
        // The code ends in 1, which the alphabet excludes, so it must be rejected.
        Assert.Equal("native_error",engine.Error("copyRecovery",new{value="ABCD-EFGH-JKLM-2341"}));
    }

    [Fact]
    public void AutostartKeepsAScheduledTaskAndRemoveAutostartDeletesIt()
    {
        using var engine=new Engine();
        Assert.True(engine.Value("setAutostart",new{enabled=true}).GetBoolean());
        Assert.True(engine.Value("getAutostart").GetBoolean());
        // The schtasks stub records the task's command in a file named after the task. The
        // expected quoted path matches what Autostart.Set passes after /TR.
        Assert.Equal("\""+Path.Combine(AppContext.BaseDirectory,"BrasaRia.exe")+"\"",File.ReadAllText(Path.Combine(engine.Dir,"schtasks","BrasaRia")).Trim());
        // Disabling returns whether the task still exists, so the result is false.
        Assert.False(engine.Value("setAutostart",new{enabled=false}).GetBoolean());
        Assert.False(engine.Value("getAutostart").GetBoolean());
        engine.Value("setAutostart",new{enabled=true});
        // A second engine on the same data directory, started with --remove-autostart, deletes the
        // task and exits on its own.
        using(var remover=new Engine(engine.Dir,"--remove-autostart"))Assert.True(remover.Process.WaitForExit(20000));
        Assert.False(engine.Value("getAutostart").GetBoolean());
    }

    [Fact]
    public void OpenStripeHandsTheUrlToTheBrowser()
    {
        var dir=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"brasaria-test-"+Guid.NewGuid().ToString("N"))).FullName;
        // The fake browser writes its first argument into the file "opened".
        File.WriteAllText(dir+"/browser","#!/bin/sh\necho \"$1\" > \""+dir+"/opened\"\n");
        System.Diagnostics.Process.Start("chmod","+x "+dir+"/browser")!.WaitForExit();
        using var engine=new Engine(dir,environment:("BROWSER",dir+"/browser"));
        // The path and the #x fragment must reach the browser unchanged.
        const string url="https://checkout.stripe.com/c/pay/cs_test_1#x";
        Assert.Equal(JsonValueKind.Null,engine.Value("openStripe",new{url}).ValueKind);
        // Polls up to 100 times at 100 ms, about ten seconds, because the browser runs
        // asynchronously.
        for(var i=0;i<100&&!File.Exists(dir+"/opened");i++)Thread.Sleep(100);
        Assert.Equal(url,File.ReadAllText(dir+"/opened").Trim());
    }
}
