// Stand-in for the maker's purchasing library (PmdConverter.Purchasing): the host contract,
// product options, bootstrap and remote pricing that the app calls. There is no vendor server
// here, so no remote pricing ever comes; its checkout (PurchaseDialogs.cs) takes no payment.
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace PmdConverter.Purchasing;

/// <summary>What the app does for the purchase dialogs.</summary>
public interface IPurchaseHost
{
    /// <summary>Activates a licence key the user entered.</summary>
    PurchaseActivationResult ActivateLicense(string licenseKey);

    /// <summary>Called after an activation, so the app can follow the new licence state.</summary>
    void NotifyLicenseStateChanged();

    /// <summary>Gives a purchase dialog the app's window chrome.</summary>
    void ApplyDialogChrome(Window window);
}

/// <summary>Outcome of a licence activation, as the purchase dialogs show it.</summary>
/// <param name="Success">True when the licence was activated.</param>
/// <param name="ErrorMessage">Why it was not; null on success.</param>
public sealed record PurchaseActivationResult(bool Success, string? ErrorMessage);

/// <summary>How checkout pages are shown.</summary>
public enum CheckoutUiMode
{
    /// <summary>Checkout opens only inside an embedded WebView2 window.</summary>
    WebView2Only,
}

/// <summary>
/// The product's purchase settings. Each <c>…StripePaymentLink</c> is the checkout page of one
/// licence (Standard, Plus bundle, Plus add-on, each also commercial) and its <c>…PriceDisplay</c>
/// the price shown for it.
/// </summary>
public sealed class PurchaseProductOptions
{
    /// <summary>Base address of the vendor's purchase API.</summary>
    public string ApiBaseUrl { get; init; } = "";
    /// <summary>Path under the API base that answers the product's pricing.</summary>
    public string PricingPath { get; init; } = "";
    /// <summary>Folder name of the checkout window's WebView2 profile.</summary>
    public string WebView2UserDataFolderName { get; init; } = "";
    /// <summary>Product name shown in the purchase dialogs.</summary>
    public string ProductDisplayName { get; init; } = "";
    /// <summary>What the licence is used on, for the dialogs' wording (e.g. "WordStar").</summary>
    public string LicenseUseSubject { get; init; } = "";
    public string StripePaymentLink { get; init; } = "";
    public string LicensePriceDisplay { get; init; } = "";
    public string PlusBundleStripePaymentLink { get; init; } = "";
    public string PlusBundlePriceDisplay { get; init; } = "";
    public string PlusAddonStripePaymentLink { get; init; } = "";
    public string PlusAddonPriceDisplay { get; init; } = "";
    public string CommercialStripePaymentLink { get; init; } = "";
    public string CommercialLicensePriceDisplay { get; init; } = "";
    public string PlusCommercialStripePaymentLink { get; init; } = "";
    public string PlusCommercialPriceDisplay { get; init; } = "";
    public string PlusAddonCommercialStripePaymentLink { get; init; } = "";
    public string PlusAddonCommercialPriceDisplay { get; init; } = "";
    /// <summary>Files the trial may convert: the product's own default.</summary>
    public int TrialFileLimit { get; init; }
    /// <summary>Further address parts that mark a checkout page as the success page.</summary>
    public IReadOnlyList<string> AdditionalCheckoutSuccessPathContains { get; init; } = [];
    /// <summary>Locale for checkout pages, asked each time one opens; null leaves it to the page.</summary>
    public Func<string?> CheckoutUiLocale { get; init; } = () => null;
    /// <summary>How checkout pages are shown.</summary>
    public CheckoutUiMode CheckoutUiMode { get; init; }
}

/// <summary>Pricing as the vendor's server reports it.</summary>
/// <param name="TrialFileLimit">The server's trial file limit; null when it sent none.</param>
public sealed record RemotePricingInfo(int? TrialFileLimit);

/// <summary>Where the app hears about pricing from the vendor's server.</summary>
public static class RemotePricing
{
    /// <summary>Called with the pricing once it is known, including when none came.</summary>
    public static Action<RemotePricingInfo>? PricingApplied { get; set; }
}

/// <summary>Sets up purchasing for the process.</summary>
public static class PurchaseBootstrap
{
    /// <summary>The host given to <see cref="Configure"/>; null before it.</summary>
    public static IPurchaseHost? Host { get; private set; }

    /// <summary>The options given to <see cref="Configure"/>; null before it.</summary>
    public static PurchaseProductOptions? Options { get; private set; }

    /// <summary>
    /// Keeps the host and options, then reports the pricing. The stand-in has no vendor server to
    /// ask, so it reports that no remote pricing came and the app keeps its own trial limit.
    /// </summary>
    [MemberNotNull(nameof(Host), nameof(Options))]
    public static void Configure(IPurchaseHost host, PurchaseProductOptions options)
    {
        Host = host;
        Options = options;
        RemotePricing.PricingApplied?.Invoke(new RemotePricingInfo(TrialFileLimit: null));
    }
}
