/*
 * Opens a URL by starting explorer.exe with the quoted URL, then drops the process handle at once
 * without waiting.
 */
using System.Diagnostics;
using BrasaRia.Desktop.Core.Billing;
namespace BrasaRia.Desktop.Infrastructure.Billing;
public sealed class StripeBrowser:IBillingBrowser
{
    public void Open(string url)=>Process.Start(new ProcessStartInfo("explorer.exe","\""+url+"\""){UseShellExecute=false})?.Dispose();
}
