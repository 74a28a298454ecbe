/*
 * Sends license activation to the Plus or standard license manager, and forwards license-change
 * notices and dialog title-bar theming to App.
 */
using System.Windows;
using PmdConverter.Purchasing;
using WpdConverter.Core.Licensing;

namespace WordStarConverter.App.Purchasing;

internal sealed class AppPurchaseHost : IPurchaseHost
{
    public PurchaseActivationResult ActivateLicense(string licenseKey)
    {
        // Dashes are stripped and letters upper-cased only for the prefix test; Activate still
        // receives the key exactly as entered, so "ab-cd" is tested as "ABCD".
        var normalizedKey = licenseKey.Replace("-", "").ToUpperInvariant();
        if (normalizedKey.StartsWith(App.PlusLicenseManager.LicensePrefix, StringComparison.Ordinal))
        {
            var plusResult = App.PlusLicenseManager.Activate(licenseKey);
            return new PurchaseActivationResult(plusResult.Success, plusResult.ErrorMessage);
        }

        var result = App.LicenseManager.Activate(licenseKey);
        return new PurchaseActivationResult(result.Success, result.ErrorMessage);
    }

    public void NotifyLicenseStateChanged() => App.OnLicenseStateChanged();

    public void ApplyDialogChrome(Window window) => App.HookTitleBarTheme(window);
}
