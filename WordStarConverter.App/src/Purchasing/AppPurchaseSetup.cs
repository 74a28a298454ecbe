/*
 * Connects the shared purchasing component to this app once per process. It installs a pricing
 * callback that pushes remote trial limits into the license manager, registers the host and the
 * product checkout options, and applies the configured trial file limit right away.
 */
using System.Windows;
using PmdConverter.Purchasing;
using WordStarConverter.App.Localization;

namespace WordStarConverter.App.Purchasing;

public static class AppPurchaseSetup
{
    /// <summary>
    /// Set only at the end of Configure, so if any earlier step throws, the next call runs the
    /// whole setup again.
    /// </summary>
    private static bool _configured;

    public static void Configure()
    {
        if (_configured)
            return;

        // A limit sent with remote pricing wins; when pricing carries none, the locally configured
        // TrialFileLimit is applied instead, and only if it is positive.
        RemotePricing.PricingApplied = pricing =>
        {
            if (pricing.TrialFileLimit is { } limit)
            {
                App.LicenseManager.ApplyRemoteTrialFileLimit(limit);
                return;
            }

            if (PurchaseBootstrap.Options?.TrialFileLimit > 0)
                App.LicenseManager.ApplyRemoteTrialFileLimit(PurchaseBootstrap.Options.TrialFileLimit);
        };

        PurchaseBootstrap.Configure(
            new AppPurchaseHost(),
            new PurchaseProductOptions
            {
                ApiBaseUrl = "https://vendor.example",
                WebView2UserDataFolderName = @"WordStarConverter\WebView2\Checkout",
                StripePaymentLink = "https://vendor.example/checkout/standard",
                LicensePriceDisplay = "$39.95",
                ProductDisplayName = "WordStar Converter",
                LicenseUseSubject = "WordStar",
                PricingPath = "/api/pricing",
                PlusBundleStripePaymentLink = "https://vendor.example/checkout/plus",
                PlusAddonStripePaymentLink = "https://vendor.example/checkout/plus-addon",
                PlusBundlePriceDisplay = "$69.90",
                PlusAddonPriceDisplay = "$29.95",
                CommercialLicensePriceDisplay = "$500",
                CommercialStripePaymentLink = "https://vendor.example/checkout/commercial",
                PlusCommercialPriceDisplay = "$750",
                PlusCommercialStripePaymentLink = "https://vendor.example/checkout/plus-commercial",
                PlusAddonCommercialPriceDisplay = "$250",
                PlusAddonCommercialStripePaymentLink = "https://vendor.example/checkout/plus-addon-commercial",
                TrialFileLimit = App.Product.TrialConversionLimit,
                AdditionalCheckoutSuccessPathContains = new[] { "/thank-you" },
                CheckoutUiLocale = () => CheckoutLocaleName(),
                CheckoutUiMode = CheckoutUiMode.WebView2Only
            });

        // Applied here too, so the configured cap holds even if the pricing callback never runs.
        if (PurchaseBootstrap.Options.TrialFileLimit > 0)
            App.LicenseManager.ApplyRemoteTrialFileLimit(PurchaseBootstrap.Options.TrialFileLimit);

        _configured = true;
    }

    public static Task<bool> RunStorePurchaseAsync(Window owner)
    {
        // The owner window is discarded, and the returned task has already completed with false.
        _ = owner;
        // No in-app store purchase flow for WordStar Converter.
        return Task.FromResult(false);
    }

    internal static string? CheckoutLocaleName()
    {
        // Prefers the app's chosen string culture and falls back to the thread's UI culture. The
        // purchasing library's strings are switched to the same culture so checkout text matches
        // the app. A culture with an empty name, such as the invariant culture, yields null.
        var culture = Strings.Culture ?? System.Globalization.CultureInfo.CurrentUICulture;
        if (string.IsNullOrWhiteSpace(culture.Name))
            return null;

        PmdConverter.Purchasing.Localization.Strings.Culture = culture;
        return culture.Name.Trim();
    }
}
