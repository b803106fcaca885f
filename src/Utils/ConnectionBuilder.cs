namespace LoginToCalmeRel.Utils
{
    /// <summary>
    /// Builds the name and the MSOLAP connection string of a new CalmeRel connection.
    /// </summary>
    internal class ConnectionBuilder
    {
        private static readonly UrlParser Urls = new UrlParser();

        /// <summary>
        /// A readable default name (server, catalog, model). Callers sanitize it before use.
        /// </summary>
        internal string BuildConnectionName(string url, string catalogId, string modelId)
            => $"{Urls.GetServerUrl(url) ?? url} {catalogId} {modelId}".Trim();

        /// <summary>
        /// The Excel OLE DB string: Basic credentials carry the user id and the token (the Data
        /// Source already holds passwordAsJwt=true), plus the catalog and the cube.
        /// </summary>
        internal string BuildConnectionString(string datasourceUrl, string catalogId, string modelId, string userId, string accessToken)
        {
            return "OLEDB;Provider=MSOLAP.8;Integrated Security=Basic;Persist Security Info=True;" +
                   $"User ID={userId};Password={accessToken};Data Source={datasourceUrl};" +
                   $"Initial Catalog={catalogId};Cube={modelId}";
        }
    }
}
