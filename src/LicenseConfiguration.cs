using System.Configuration;

/// <summary>
/// Read once from the appSettings of Waystone.exe.config. An empty BaseUrl leaves the launcher
/// without a licence server.
/// </summary>
static class LicenseConfiguration
{
    internal static readonly string BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];
    /// <summary>
    /// RSA XML of the licence server's key, which signs leases.
    /// </summary>
    internal static readonly string PublicKey = ConfigurationManager.AppSettings["PublicKey"];
    /// <summary>
    /// RSA XML of the key that signs release manifests.
    /// </summary>
    internal static readonly string ReleasePublicKey = ConfigurationManager.AppSettings["ReleasePublicKey"];
    /// <summary>
    /// Only "true" allows plain http to 127.0.0.1 and skips the launcher's self-update.
    /// </summary>
    internal static readonly bool LocalDevelopment = ConfigurationManager.AppSettings["LocalDevelopment"] == "true";
}
