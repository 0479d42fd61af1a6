using System;
using System.Net;

/// <summary>
/// The launcher notice only talks to the project's own site: its downloads and the links it
/// opens must be absolute https URLs on fenrario.example or one of its subdomains.
/// </summary>
internal static class Build72Security
{
    private const string TrustedHost = "fenrario.example";

    /// <summary>
    /// The launcher's TimeoutWebClient, refusing any address that IsTrustedHttpsUrl rejects.
    /// </summary>
    internal sealed class StrictWebClient : FenraRioLauncher.LauncherForm.TimeoutWebClient
    {
        internal StrictWebClient(int timeout) : base(timeout) {}

        protected override WebRequest GetWebRequest(Uri address)
        {
            if (address == null || !IsTrustedHttpsUrl(address.AbsoluteUri))
            {
                throw new WebException("The address is not on the trusted site: " + address);
            }

            return base.GetWebRequest(address);
        }
    }

    internal static bool IsTrustedHttpsUrl(string url)
    {
        Uri uri;
        if (String.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        string host = uri.Host.ToLowerInvariant();
        return host == TrustedHost || host.EndsWith("." + TrustedHost, StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens the URL through the launcher's OpenExternalUrl, and does nothing for a URL that
    /// IsTrustedHttpsUrl rejects.
    /// </summary>
    internal static void OpenTrustedUrl(string url)
    {
        if (IsTrustedHttpsUrl(url))
        {
            FenraRioLauncher.LauncherForm.OpenExternalUrl(url);
        }
    }
}
