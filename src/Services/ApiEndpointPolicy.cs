namespace PubgRecoilController.Services;

public static class ApiEndpointPolicy
{
    private static readonly HashSet<string> ProductionHosts = new(StringComparer.OrdinalIgnoreCase) { "recoil-api.example", "www.recoil-api.example", "recoil-shop.example", "www.recoil-shop.example" };

    /// <summary>
    /// In Debug builds PUBGRC_API_URL points the program at another API, such as the local stand-in;
    /// it passes the same checks as any address, so only a listed HTTPS host or loopback HTTP is
    /// accepted. A Release build always uses the production address.
    /// </summary>
    public static Uri ResolveBaseAddress()
    {
#if DEBUG
        var configured = Environment.GetEnvironmentVariable("PUBGRC_API_URL");
#else
        string? configured = null;
#endif
        if (string.IsNullOrWhiteSpace(configured))
        {
            return new Uri("https://recoil-api.example/api/", UriKind.Absolute);
        }

        var address = Normalize(configured.Trim());
        EnsureTrusted(address, allowLoopbackHttp: true);
        return address;
    }

    /// <summary>
    /// Downloads get no loopback exception: only HTTPS to a listed host on the default port passes.
    /// </summary>
    public static void EnsureTrustedDownload(Uri address)
    {
        EnsureTrusted(address, allowLoopbackHttp: false);
    }

    /// <summary>
    /// The trailing slash matters for relative resolution: "api" plus "x" resolves to a sibling
    /// "/x", while "api/" plus "x" resolves to "/api/x".
    /// </summary>
    private static Uri Normalize(string value)
    {
        if (!value.EndsWith('/'))
        {
            value += "/";
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var address))
        {
            throw new InvalidOperationException("Адрес API имеет некорректный формат.");
        }

        return address;
    }

    /// <summary>
    /// Credentials, fragments and non-default ports are rejected before the host check, so even a
    /// listed host fails with an explicit port such as 8443.
    /// </summary>
    private static void EnsureTrusted(Uri address, bool allowLoopbackHttp)
    {
        if (!string.IsNullOrEmpty(address.UserInfo))
        {
            throw new InvalidOperationException("Адрес API не должен содержать имя пользователя или пароль.");
        }

        if (!string.IsNullOrEmpty(address.Fragment) || !address.IsDefaultPort)
        {
            throw new InvalidOperationException("Адрес API содержит недопустимый порт или фрагмент.");
        }

        // IdnHost is the ASCII form of the host, and the set compares case-insensitively.
        if (address.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            ProductionHosts.Contains(address.IdnHost))
        {
            return;
        }

        // Plain HTTP passes only when the caller allows it and the address is loopback.
        if (allowLoopbackHttp &&
            address.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            address.IsLoopback)
        {
            return;
        }

        throw new InvalidOperationException("Соединение разрешено только с доверенным HTTPS API или локальным Debug-сервером.");
    }
}
