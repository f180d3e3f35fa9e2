/*
 * Tests ApiEndpointPolicy: ResolveBaseAddress reads the PUBGRC_API_URL environment variable, uses
 * a built-in address when it is unset, and throws for overrides that break its rules;
 * EnsureTrustedDownload throws for a loopback address.
 */
using PubgRecoilController.Services;

namespace PubgRecoilController.Tests;

public class ApiEndpointPolicyTests
{
    /// <summary>
    /// Sets the process-wide variable before each resolve, so the change is seen everywhere in the
    /// process until it is restored.
    /// </summary>
    private static Uri Resolve(string? value)
    {
        Environment.SetEnvironmentVariable("PUBGRC_API_URL", value);
        return ApiEndpointPolicy.ResolveBaseAddress();
    }

    [Fact]
    public void OverrideAcceptsOnlyLoopbackHttpOrAListedHttpsHost()
    {
        // The previous value is saved and put back in finally, so a failing assertion cannot leave
        // the override set.
        var saved = Environment.GetEnvironmentVariable("PUBGRC_API_URL");
        try
        {
            Assert.Equal("https://recoil-api.example/api/", Resolve(null).AbsoluteUri);
            Assert.Equal("http://127.0.0.1/api/", Resolve(" http://127.0.0.1/api ").AbsoluteUri);
            Assert.Equal("https://www.recoil-shop.example/api/", Resolve("https://www.recoil-shop.example/api/").AbsoluteUri);
            // Plain HTTP elsewhere, unlisted hosts, explicit ports and credentials are refused.
            foreach (var refused in new[] { "http://recoil-api.example/api/", "https://elsewhere.example/", "http://127.0.0.1:5080/api/", "https://u:p@recoil-api.example/" })
                Assert.Throws<InvalidOperationException>(() => Resolve(refused));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PUBGRC_API_URL", saved);
        }
    }

    [Fact]
    public void DownloadsRefuseLoopback()
    {
        ApiEndpointPolicy.EnsureTrustedDownload(new Uri("https://recoil-shop.example/renew"));
        Assert.Throws<InvalidOperationException>(() => ApiEndpointPolicy.EnsureTrustedDownload(new Uri("http://127.0.0.1/renew")));
    }
}
