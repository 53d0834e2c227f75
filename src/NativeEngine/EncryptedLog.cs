/*
 * Writes diagnostic messages as DPAPI-encrypted JSON lines after redacting secrets, rotating the
 * log file by size, and stores named JSON values as DPAPI-encrypted files. The logger routes all
 * three levels through the static Write, which other code can also call directly.
 * ArchiveRuntimeLogs copies OpenVPN's plain log files into the encrypted log and then deletes
 * them. SecureStore writes through a temporary file and reads back with the same entropy and
 * current-user scope.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BrasaRia.Desktop.Core.Abstractions;
using BrasaRia.Desktop.Infrastructure.Config;
namespace BrasaRia.NativeEngine;
internal sealed class EncryptedLog:IAppLogger
{
    private static readonly object Sync=new();
    public void Info(string message,string? correlationId=null)=>Write("info",message);
    public void Warn(string message,string? correlationId=null)=>Write("warning",message);
    public void Error(string message,Exception? exception=null,string? correlationId=null)=>Write("error",message+" "+exception?.GetType().Name);
    public static void Write(string kind,string message)
    {
        // For example, "token: abc123" becomes "token=[redacted]"; the match is case-insensitive
        // and removes the value up to the next whitespace.
        var safe=Regex.Replace(message,"(?i)(password|token|authorization|x-app-key)\\s*[:=]\\s*\\S+","$1=[redacted]");
        safe=Regex.Replace(safe,"(?s)-----BEGIN .*?-----.*?-----END .*?-----","[redacted key material]");
        // Any run of 40 or more base64-like or token-like characters is treated as a secret, even
        // when it has no key name in front of it.
        safe=Regex.Replace(safe,"[A-Za-z0-9_+/=-]{40,}","[redacted opaque value]");
        // Each entry is a JSON object with a UTC timestamp, the kind and the redacted message.
        var plain=JsonSerializer.SerializeToUtf8Bytes(new{at=DateTimeOffset.UtcNow,kind,message=safe});
        try
        {
            // Encryption is bound to the current Windows user, so only that user's account can
            // read the entries back.
            var cipher=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);
            lock(Sync)
            {
                Directory.CreateDirectory(WindowsClientPaths.LogsDirectory);
                var path=Path.Combine(WindowsClientPaths.LogsDirectory,"diagnostics.dpapi.jsonl");
                // Once the file is larger than 4 MiB, the loop shifts .6 to .7 down to the live
                // file to .1, overwriting the oldest. This keeps at most seven archives, and the
                // append below starts a new file.
                if(File.Exists(path)&&new FileInfo(path).Length>4*1024*1024)for(var i=7;i>=1;i--){var source=i==1?path:path+"."+(i-1);if(File.Exists(source))File.Move(source,path+"."+i,true);}
                // Each line holds one entry, base64-encoded so the binary ciphertext fits on a
                // single text line.
                File.AppendAllText(path,Convert.ToBase64String(cipher)+"\n",System.Text.Encoding.UTF8);
            }
        }
        catch{}
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// Runs after failed connects and clean disconnects so the OpenVPN output is kept only in
    /// encrypted form.
    /// </summary>
    public static void ArchiveRuntimeLogs()
    {
        if(!Directory.Exists(WindowsClientPaths.OpenVpnLogsDirectory))return;
        foreach(var file in Directory.EnumerateFiles(WindowsClientPaths.OpenVpnLogsDirectory,"*.log"))
        {
            // The file is deleted only after all its lines are written. If reading or deleting
            // fails, the file stays, and any lines already copied will be copied again on the next
            // run.
            try{foreach(var line in File.ReadLines(file))Write("openvpn",line);File.Delete(file);}
            catch{}
        }
    }
}
/// <summary>
/// Stores one JSON value per name in a file ending in ".dpapi" under the base directory.
/// </summary>
internal static class SecureStore
{
    /// <summary>
    /// Extra entropy for DPAPI, so Read must use this same value to decrypt what Write produced.
    /// </summary>
    private static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("BrasaRia.v2.Windows.Storage.v1");
    private static string FileName(string name)=>Path.Combine(WindowsClientPaths.BaseDirectory,name+".dpapi");
    public static JsonElement? Read(string name)
    {
        var path=FileName(name);if(!File.Exists(path))return null;
        // Unprotect throws if the file was changed or was written by another user, and Read does
        // not catch it.
        var plain=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);
        try{return JsonSerializer.Deserialize<JsonElement>(plain);}finally{CryptographicOperations.ZeroMemory(plain);}
    }
    public static void Write(string name,JsonElement value)
    {
        Directory.CreateDirectory(WindowsClientPaths.BaseDirectory);
        var plain=JsonSerializer.SerializeToUtf8Bytes(value);
        var dest=FileName(name);
        // A unique temporary name keeps concurrent writers from colliding before the move.
        var temp=dest+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Writing fully to the temporary file and then moving it over the destination means a
        // reader never sees a half-written file.
        try{File.WriteAllBytes(temp,ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser));File.Move(temp,dest,true);}
        finally{CryptographicOperations.ZeroMemory(plain);if(File.Exists(temp))File.Delete(temp);}
    }
}
