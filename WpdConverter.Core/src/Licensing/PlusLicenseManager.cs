using LicenseServer;

namespace WpdConverter.Core.Licensing;

/// <summary>
/// The Plus licence (the Conversion Library), activated apart from the Standard one.
/// </summary>
public sealed class PlusLicenseManager : LicenseActivation
{
    /// <summary>
    /// Start of every Plus key once dashes are removed and letters upper-cased; callers route keys
    /// that start with it here.
    /// </summary>
    public string LicensePrefix => "WSPLUS";

    /// <param name="product">The product name the server checks keys against.</param>
    /// <param name="server">The licence server to ask; the vendor's server stand-in when null.</param>
    public PlusLicenseManager(string product, ILicenseServer? server = null)
        : base(product, server ?? new RefusingLicenseServer())
    {
    }
}
