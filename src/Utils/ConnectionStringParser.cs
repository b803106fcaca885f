using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Reads and rewrites the MSOLAP connection strings the add-in builds: ';'-separated
    /// key=value pairs whose keys match in any letter case. The password members also work on
    /// the whole text of an .odc file and change nothing there but the password.
    /// </summary>
    internal static class ConnectionStringParser
    {
        // A Password pair at the start, after a ';' or right after an element's '>'. Its value
        // ends at ';' or at the '<' that closes the .odc element, so no XML is ever taken in.
        private static readonly Regex PasswordPair = new Regex(
            @"(?<=^|[;>])[ \t]*Password[ \t]*=(?<value>[^;<]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The MSOLAP per-command timeout; "Connect Timeout" is a different key and never matches.
        private static readonly Regex TimeoutPair = new Regex(
            @"(?<=^|;)[ \t]*Timeout[ \t]*=(?<value>[^;]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly UrlParser Urls = new UrlParser();

        /// <summary>
        /// True for an MSOLAP connection whose Data Source is an http(s) URL, with or without
        /// passwordAsJwt=true. Null or empty input is not one.
        /// </summary>
        internal static bool IsCalmeRelConnection(string connectionString)
        {
            string provider = GetValue(connectionString, "Provider");
            if (provider == null || !provider.StartsWith("MSOLAP", StringComparison.OrdinalIgnoreCase)) return false;
            return Urls.GetServerUrl(GetDataSource(connectionString)) != null;
        }

        /// <summary>
        /// True when the CalmeRel connection's Data Source is on serverUrl, comparing scheme, host
        /// and port ignoring case. A null serverUrl takes in every CalmeRel connection; other
        /// connections are always false.
        /// </summary>
        internal static bool BelongsToDatasource(string connectionString, string serverUrl)
        {
            if (!IsCalmeRelConnection(connectionString)) return false;
            if (serverUrl == null) return true;
            return string.Equals(Urls.GetServerUrl(GetDataSource(connectionString)), Urls.GetServerUrl(serverUrl),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The full Data Source URL, query included; null when absent.
        /// </summary>
        internal static string GetDataSource(string connectionString) => GetValue(connectionString, "Data Source");

        internal static string GetCatalog(string connectionString) => GetValue(connectionString, "Initial Catalog");

        internal static string GetCube(string connectionString) => GetValue(connectionString, "Cube");

        /// <summary>
        /// The Password value of a connection string or of a whole .odc text; null when there is
        /// none.
        /// </summary>
        internal static string GetPassword(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var match = PasswordPair.Match(text);
            return match.Success ? match.Groups["value"].Value.Trim() : null;
        }

        /// <summary>
        /// Sets the Password value in place, or appends the pair when there is none.
        /// </summary>
        internal static string SetPassword(string connectionString, string token)
            => SetValue(connectionString, PasswordPair, "Password", token);

        /// <summary>
        /// Removes the Password pair and the ';' after it. Everything else, including the XML of
        /// an .odc text, is kept as it was; text with no password comes back as the same instance.
        /// </summary>
        internal static string StripPassword(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var match = PasswordPair.Match(text);
            if (!match.Success) return text;
            int end = match.Index + match.Length;
            if (end < text.Length && text[end] == ';') end++;
            return text.Substring(0, match.Index) + text.Substring(end);
        }

        /// <summary>
        /// Bounds every query of the connection to seconds (MSOLAP "Timeout"). Returns the same
        /// string when that timeout is already set or seconds is not positive.
        /// </summary>
        internal static string WithCommandTimeout(string connectionString, int seconds)
        {
            if (string.IsNullOrEmpty(connectionString) || seconds <= 0) return connectionString;
            return SetValue(connectionString, TimeoutPair, "Timeout", seconds.ToString(CultureInfo.InvariantCulture));
        }

        private static string SetValue(string connectionString, Regex pair, string key, string value)
        {
            connectionString = connectionString ?? string.Empty;
            var match = pair.Match(connectionString);
            if (!match.Success)
            {
                string separator = connectionString.Length == 0 || connectionString.EndsWith(";") ? "" : ";";
                return connectionString + separator + key + "=" + value;
            }
            var current = match.Groups["value"];
            if (string.Equals(current.Value.Trim(), value, StringComparison.Ordinal)) return connectionString;
            return connectionString.Substring(0, current.Index) + value + connectionString.Substring(current.Index + current.Length);
        }

        // The first pair whose key matches; values may hold '=' (a URL query) but not ';'.
        private static string GetValue(string connectionString, string key)
        {
            if (string.IsNullOrEmpty(connectionString)) return null;
            foreach (string pair in connectionString.Split(';'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && string.Equals(pair.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return pair.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}
