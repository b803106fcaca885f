using System;

namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Reduces URLs to the server URL (scheme://host:port) that keys sign-in and sessions, and
    /// fills the configured URL templates from it.
    /// </summary>
    internal class UrlParser
    {
        private const string ServerUrlPlaceholder = "{serverUrl}";

        /// <summary>
        /// Scheme, host and port of an http(s) URL, with no path, query or trailing '/'; a default
        /// port is left out. Null when url is blank or not an absolute http(s) URL.
        /// </summary>
        internal string GetServerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return uri.Scheme + "://" + uri.Authority;
        }

        internal string BuildUrlFromTemplate(string template, string serverUrl)
            => BuildUrlFromTemplate(template, serverUrl, false);

        /// <summary>
        /// Replaces {serverUrl} in the template. A blank template or server URL gives null, which
        /// callers read as "not configured". trimTrailingSlash is for the engine XMLA URL: it
        /// becomes a connection's Data Source, which is compared as text and has passwordAsJwt
        /// appended, so "{serverUrl}/xmla/" must give the same URL as "{serverUrl}/xmla".
        /// </summary>
        internal string BuildUrlFromTemplate(string template, string serverUrl, bool trimTrailingSlash)
        {
            if (string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(serverUrl)) return null;
            string url = template.Trim().Replace(ServerUrlPlaceholder, serverUrl.Trim().TrimEnd('/'));
            return trimTrailingSlash ? url.TrimEnd('/') : url;
        }
    }
}
