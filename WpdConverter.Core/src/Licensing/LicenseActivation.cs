using LicenseServer;

namespace WpdConverter.Core.Licensing;

/// <summary>
/// Outcome of one activation attempt.
/// </summary>
public sealed class LicenseActivationResult
{
    public static LicenseActivationResult Failed(string errorMessage) => new(false, errorMessage);

    private LicenseActivationResult(bool success, string? errorMessage)
    {
        Success = success;
        ErrorMessage = errorMessage;
    }

    public bool Success { get; }
    public string? ErrorMessage { get; }

    /// <summary>
    /// One shared instance serves every success, since it carries no per-call data.
    /// </summary>
    public static LicenseActivationResult Activated { get; } = new(true, null);
}

/// <summary>
/// Key activation shared by the Standard and Plus licences: only the licence server's yes
/// activates, so no key is ever judged valid on this machine.
/// </summary>
public abstract class LicenseActivation
{
    private readonly ILicenseServer _server;

    /// <param name="product">The product name the server checks keys against.</param>
    /// <param name="server">The licence server to ask.</param>
    protected LicenseActivation(string product, ILicenseServer server)
    {
        Product = product;
        _server = server;
    }

    /// <summary>The product name sent to the licence server.</summary>
    public string Product { get; }

    /// <summary>True once the licence server has accepted a key in this process.</summary>
    public bool IsActivated { get; private set; }

    /// <summary>
    /// Refuses an empty key at once; any other key is activated only when the licence server
    /// accepts it.
    /// </summary>
    public LicenseActivationResult Activate(string licenseKey)
    {
        // An empty key cannot be a licence, so the server is not troubled with it.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return LicenseActivationResult.Failed("Enter a licence key.");

        var reply = _server.Validate(licenseKey.Trim(), Product);
        if (!reply.Accepted)
            return LicenseActivationResult.Failed(reply.Message ?? "The licence server did not accept this key.");

        IsActivated = true;
        return LicenseActivationResult.Activated;
    }
}
