// Stand-in for the vendor's licence server, which this project cannot reach. It refuses every key:
// no key is made anywhere, and nothing passes the check.

namespace LicenseServer;

/// <summary>The server's answer to one key.</summary>
/// <param name="Accepted">True only when the server accepts the key for the product.</param>
/// <param name="Message">Why the key was refused; null when accepted.</param>
public sealed record LicenseServerReply(bool Accepted, string? Message);

/// <summary>The licence server as the licence managers ask it.</summary>
public interface ILicenseServer
{
    /// <summary>Asks whether <paramref name="key"/> is a valid licence for <paramref name="product"/>.</summary>
    LicenseServerReply Validate(string key, string product);
}

/// <summary>
/// The stand-in server: it knows no keys, so it refuses every one with a message that says so.
/// </summary>
public sealed class RefusingLicenseServer : ILicenseServer
{
    /// <inheritdoc />
    public LicenseServerReply Validate(string key, string product) =>
        new(false, $"The {product} licence server did not accept this key.");
}
