/*
 * Runs a helper process that reads newline-delimited JSON requests from standard input and writes
 * JSON replies and events to standard output. Each request carries an id, a method name and
 * arguments, and its reply echoes the id with either a value or a generic error. Requests are
 * started without awaiting, so replies can come back out of order. VPN status changes are pushed
 * as unsolicited events on the same stream. When input ends, the VPN is disconnected before the
 * process exits.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using BrasaRia.Desktop.Core.Billing;
using BrasaRia.Desktop.Infrastructure.Billing;
using BrasaRia.NativeEngine;

internal static class Program
{
    private static readonly object OutputLock = new();
    private static readonly VpnRuntime Vpn = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static void Send(object value)
    {
        // The lock stops the timer, VPN events and concurrent handlers from interleaving their
        // output lines, and flushing makes each line visible to the reader at once.
        lock (OutputLock)
        {
            Console.WriteLine(JsonSerializer.Serialize(value, Json));
            Console.Out.Flush();
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Only this exact single argument takes the uninstall path; any other arguments start the
        // engine normally.
        if (args.SequenceEqual(["--remove-autostart"]))
        {
            Autostart.RemoveInstalledTasks();
            return;
        }
        Console.InputEncoding = System.Text.Encoding.UTF8;
        // Passing false leaves out the byte-order mark, so the first output line is plain JSON.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        EncryptedLog.Write("lifecycle", "Native engine started");
        Vpn.Changed += status => Send(new { eventName = "vpnStatus", value = status });
        // Polls the VPN process every second, starting one second after launch, and stops when
        // Main returns.
        using var statusTimer = new System.Threading.Timer(_ => Vpn.CheckProcess(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // ReadLine returns null at end of input, which ends the loop. Lines over 1,048,576
        // characters are dropped and get no reply.
        while (Console.ReadLine() is { } line)
            if (line.Length <= 1_048_576)
                try
                {
                    var request = JsonSerializer.Deserialize<Request>(line, Json);
                    // A malformed line gets no reply because its id is unknown. Handle catches its
                    // own exceptions, so the discarded task does not fault unobserved.
                    if (request is not null) _ = Handle(request);
                }
                catch
                {
                    EncryptedLog.Write("protocol", "Invalid request envelope");
                }
        Vpn.Disconnect().GetAwaiter().GetResult();
        EncryptedLog.Write("lifecycle", "Native engine stopped");
    }

    private static async Task Handle(Request request)
    {
        try
        {
            var args = request.Args;
            // An unknown method, or a missing or wrongly typed argument, throws and produces the
            // native_error reply.
            object? value = request.Method switch
            {
                "logDiagnostic" => LogDiagnostic(args.GetProperty("message").GetString()),
                "vpn.getPermissions" => await Vpn.Permission(false),
                "vpn.requestPermissions" => await Vpn.Permission(true),
                "vpn.getStatus" => Vpn.Status,
                "vpn.connect" => await Vpn.Connect(args.GetProperty("serverId").GetString(), args.GetProperty("profile").GetString()),
                "vpn.disconnect" => await Vpn.Disconnect(),
                "readPreferences" => SecureStore.Read("preferences") ?? JsonSerializer.SerializeToElement(new { }),
                "getAutostart" => Autostart.Read(),
                "setAutostart" => Autostart.Set(args.GetProperty("enabled").GetBoolean()),
                "savePreferences" => SaveRaw("preferences", args),
                "readBilling" => SecureStore.Read("billing"),
                "saveBilling" => SaveBilling(args),
                "randomCode" => RecoveryCode.Create(),
                "randomId" => Guid.NewGuid().ToString(),
                "openStripe" => await OpenStripe(args.GetProperty("url").GetString()),
                "copyRecovery" => await CopyRecovery(args.GetProperty("value").GetString()),
                "probeLatency" => await ProbeLatency(args.GetProperty("ip").GetString()),
                _ => throw new InvalidOperationException()
            };
            Send(new { id = request.Id, value });
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            EncryptedLog.Write("operation", request.Method + ": " + ex.GetType().Name);
            Send(new { id = request.Id, error = "native_error" });
        }
    }

    private static object? LogDiagnostic(string? message)
    {
        var text = message ?? "";
        // A 5000-character message is cut to its first 4096 characters, and null is logged as
        // empty.
        EncryptedLog.Write("react", text.Substring(0, Math.Min(text.Length, 4096)));
        return null;
    }

    private static object? SaveRaw(string key, JsonElement value)
    {
        SecureStore.Write(key, value);
        return null;
    }

    private static object? SaveBilling(JsonElement args)
    {
        // An invalid license code writes nothing and leads to native_error. Otherwise the whole
        // argument object is stored.
        if (!RecoveryCode.IsValid(args.GetProperty("licenseCode").GetString()))
            throw new IOException();
        SecureStore.Write("billing", args);
        return null;
    }

    private static async Task<object?> OpenStripe(string? url)
    {
        await RunSta(() => new StripeBrowser().Open(url));
        return null;
    }

    private static async Task<object?> CopyRecovery(string? code)
    {
        if (!RecoveryCode.IsValid(code))
            throw new IOException();
        await RunSta(() => System.Windows.Forms.Clipboard.SetText(code));
        return null;
    }

    private static async Task<long?> ProbeLatency(string? ip)
    {
        if (!IPAddress.TryParse(ip, out var address))
            throw new IOException();
        using var ping = new Ping();
        // Waits at most 1500 ms. Any status other than success returns null instead of a time.
        var reply = await ping.SendPingAsync(address, 1500);
        return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
    }

    private static Task RunSta(Action action)
    {
        // Running continuations asynchronously keeps the awaiting code off the short-lived STA
        // thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        // The clipboard and browser calls need a single-threaded apartment, so each call gets its
        // own new thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private sealed record Request(long Id, string Method, JsonElement Args);
}
