using LicenseServer;

namespace WpdConverter.Core.Licensing;

/// <summary>
/// The Standard licence, and the trial that runs until it is activated.
/// </summary>
public sealed class LicenseManager : LicenseActivation
{
    /// <param name="product">The product name the server checks keys against.</param>
    /// <param name="server">The licence server to ask; the vendor's server stand-in when null.</param>
    public LicenseManager(string product, ILicenseServer? server = null)
        : base(product, server ?? new RefusingLicenseServer())
    {
    }

    /// <summary>
    /// How many files the trial may convert. Zero until a limit is applied, so the trial allows
    /// nothing before purchase setup has run.
    /// </summary>
    public int TrialFileLimit { get; private set; }

    /// <summary>
    /// Sets the trial's file limit, from the vendor's pricing or the product's own default. A
    /// negative limit means nothing, so the current one stands.
    /// </summary>
    public void ApplyRemoteTrialFileLimit(int limit)
    {
        if (limit >= 0)
            TrialFileLimit = limit;
    }
}
