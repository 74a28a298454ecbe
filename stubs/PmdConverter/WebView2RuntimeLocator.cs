// Stand-in for the maker's WebView2 runtime locator in its purchasing library
// (PmdConverter.Purchasing.WebView2RuntimeLocator); the work is done by the WebView2 package.
using Microsoft.Web.WebView2.Core;

namespace PmdConverter.Purchasing;

/// <summary>Finds the installed WebView2 runtime and opens environments on it.</summary>
public static class WebView2RuntimeLocator
{
    /// <summary>True when an installed WebView2 runtime (Evergreen or Edge) is found.</summary>
    public static bool IsAnyRuntimeAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates an environment on the installed runtime (a null browser folder picks it) with its
    /// profile in <paramref name="userDataFolder"/>.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateEnvironmentAsync(string userDataFolder) =>
        CoreWebView2Environment.CreateAsync(null, userDataFolder);
}
