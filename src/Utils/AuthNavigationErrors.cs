namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Turns the sign-in window's navigation error (a CoreWebView2WebErrorStatus name) into the
    /// message the user sees when the sign-in page does not load.
    /// </summary>
    internal static class AuthNavigationErrors
    {
        /// <summary>
        /// host may be null when the sign-in URL could not be read; the text then names no server.
        /// </summary>
        public static string Describe(string webErrorStatus, string host)
        {
            string server = string.IsNullOrEmpty(host) ? "the sign-in server" : "the sign-in server " + host;
            switch (webErrorStatus)
            {
                case "HostNameNotResolved":
                    return $"The sign-in page could not be loaded: {server} could not be found. Check the server URL and your network connection.";
                case "CannotConnect":
                case "ServerUnreachable":
                    return $"The sign-in page could not be loaded: could not connect to {server}. Check that the server is running and reachable.";
                case "Timeout":
                    return $"The sign-in page could not be loaded: {server} did not answer in time. Try again later.";
                case "ConnectionAborted":
                case "ConnectionReset":
                case "Disconnected":
                    return $"The sign-in page could not be loaded: the connection to {server} was interrupted. Try again.";
                case "ErrorHttpInvalidServerResponse":
                    return $"The sign-in page could not be loaded: {server} answered with an error.";
                case "RedirectFailed":
                    return $"The sign-in page could not be loaded: {server} redirected too many times.";
            }
            if (webErrorStatus != null && webErrorStatus.StartsWith("Certificate"))
                return $"The sign-in page could not be loaded: the security certificate of {server} is not valid ({webErrorStatus}).";
            return $"The sign-in page could not be loaded from {server} ({webErrorStatus}).";
        }
    }
}
