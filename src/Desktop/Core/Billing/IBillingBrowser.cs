/*
 * Contract for opening a billing URL in a browser.
 */
namespace BrasaRia.Desktop.Core.Billing;
public interface IBillingBrowser
{
    void Open(string url);
}
