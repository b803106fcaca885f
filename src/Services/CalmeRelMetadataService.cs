using LoginToCalmeRel.Models;
using LoginToCalmeRel.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Reads catalogs, models, levels and members from the CalmeRel engine over XMLA: SOAP
    /// Discover and Execute requests POSTed to the engine URL with the access token as a Bearer
    /// header. The filterable levels are cached per engine URL, catalog and cube for the process.
    /// </summary>
    public class CalmeRelMetadataService
    {
        private const string XmlaNamespace = "urn:schemas-microsoft-com:xml-analysis";

        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly XmlParser parser = new XmlParser();

        private static readonly ConcurrentDictionary<string, List<FilterableLevel>> filterableLevelsCache
            = new ConcurrentDictionary<string, List<FilterableLevel>>(StringComparer.OrdinalIgnoreCase);

        public async Task<List<Catalog>> GetAvailableCatalogs(string engineXmlaUrl, string accessToken)
        {
            string xml = await DiscoverAsync(engineXmlaUrl, accessToken, "DBSCHEMA_CATALOGS", null, null,
                "Failed to retrieve catalogs").ConfigureAwait(false);
            return parser.ParseCatalogsFromXml(xml);
        }

        public async Task<List<Model>> GetModelsForCatalog(string engineXmlaUrl, string catalogId, string accessToken)
        {
            string xml = await DiscoverAsync(engineXmlaUrl, accessToken, "MDSCHEMA_CUBES", catalogId, null,
                "Failed to retrieve models").ConfigureAwait(false);
            return parser.ParseModelsFromXml(xml);
        }

        /// <summary>
        /// The cube's levels, each marked with the engine's LEVEL_IS_EXCEL_FILTERABLE flag (a level
        /// without a readable flag stays filterable). A successful read is cached until
        /// <see cref="InvalidateMetadataCaches"/>; failures are not cached.
        /// </summary>
        public async Task<List<FilterableLevel>> GetFilterableLevelsAsync(string engineXmlaUrl, string token, string catalog, string cube)
        {
            string key = CacheKey(engineXmlaUrl, catalog, cube);
            if (filterableLevelsCache.TryGetValue(key, out var cached)) return cached;

            string xml = await DiscoverAsync(engineXmlaUrl, token, "MDSCHEMA_LEVELS", catalog, cube,
                "Failed to retrieve levels").ConfigureAwait(false);
            var levels = parser.ParseFilterableLevelsFromXml(xml);
            var filterability = parser.ParseExcelFilterabilityFromXml(xml);
            foreach (var level in levels)
            {
                if (filterability.TryGetValue(level.LevelUniqueName, out bool filterable))
                    level.IsExcelFilterable = filterable;
            }
            filterableLevelsCache[key] = levels;
            Logger.LogDebug($"Cached {levels.Count} filterable levels for {catalog}/{cube}");
            return levels;
        }

        public static bool HasCachedFilterableLevels(string engineXmlaUrl, string catalog, string cube)
            => filterableLevelsCache.ContainsKey(CacheKey(engineXmlaUrl, catalog, cube));

        public static void InvalidateMetadataCaches()
        {
            filterableLevelsCache.Clear();
            Logger.LogDebug("Metadata caches invalidated");
        }

        /// <summary>
        /// A cheap authenticated call (the catalog list). Throws
        /// <see cref="CalmeRelAuthenticationException"/> when the server refuses the token.
        /// </summary>
        public Task VerifySessionAsync(string engineXmlaUrl, string token)
            => DiscoverAsync(engineXmlaUrl, token, "DBSCHEMA_CATALOGS", null, null, "Session check failed");

        /// <summary>
        /// Label -> member UName for the members of <paramref name="levelUniqueName"/> whose caption,
        /// name or key equals one of <paramref name="values"/> (ignoring case).
        /// </summary>
        public async Task<Dictionary<string, string>> ResolveMembersByValueAsync(string engineXmlaUrl, string token,
            string catalog, string cube, string levelUniqueName, IReadOnlyList<string> values)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (values == null || values.Count == 0) return result;

            string current = levelUniqueName + ".Hierarchy.CurrentMember";
            var conditions = values.SelectMany(v => new[] { "MEMBER_CAPTION", "MEMBER_NAME", "MEMBER_KEY" }
                .Select(p => $"{current}.Properties(\"{p}\") = {MdxString(v)}"));
            string mdx = "SELECT {} ON COLUMNS, FILTER(" + levelUniqueName + ".MEMBERS, "
                + string.Join(" OR ", conditions) + ") DIMENSION PROPERTIES MEMBER_NAME, MEMBER_KEY ON ROWS FROM "
                + MdxName(cube);

            string xml = await ExecuteAsync(engineXmlaUrl, token, catalog, mdx).ConfigureAwait(false);
            return parser.ParseAxisMembersFromExecuteResponse(xml, levelUniqueName);
        }

        /// <summary>
        /// Member UName -> caption for the given members; members the server does not know are left out.
        /// </summary>
        public async Task<Dictionary<string, string>> ResolveMembersByUNameAsync(string engineXmlaUrl, string token,
            string catalog, string cube, List<string> memberUNames)
        {
            if (memberUNames == null || memberUNames.Count == 0)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string mdx = "SELECT {} ON COLUMNS, {" + string.Join(", ", memberUNames) + "} ON ROWS FROM " + MdxName(cube);
            string xml = await ExecuteAsync(engineXmlaUrl, token, catalog, mdx).ConfigureAwait(false);
            return parser.ParseMemberCaptionsByUName(xml);
        }

        private static string CacheKey(string engineXmlaUrl, string catalog, string cube)
            => engineXmlaUrl + "|" + catalog + "|" + cube;

        private static string MdxName(string name) => "[" + name.Replace("]", "]]") + "]";

        private static string MdxString(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

        private static Task<string> DiscoverAsync(string engineXmlaUrl, string token, string requestType,
            string catalog, string cube, string failure)
        {
            var restrictions = new StringBuilder();
            if (catalog != null) restrictions.Append("<CATALOG_NAME>" + SecurityElement.Escape(catalog) + "</CATALOG_NAME>");
            if (cube != null) restrictions.Append("<CUBE_NAME>" + SecurityElement.Escape(cube) + "</CUBE_NAME>");
            string body = "<Discover xmlns=\"" + XmlaNamespace + "\"><RequestType>" + requestType + "</RequestType>"
                + "<Restrictions><RestrictionList>" + restrictions + "</RestrictionList></Restrictions>"
                + "<Properties><PropertyList>" + CatalogProperty(catalog) + "</PropertyList></Properties></Discover>";
            return PostAsync(engineXmlaUrl, token, "Discover", body, failure);
        }

        private static Task<string> ExecuteAsync(string engineXmlaUrl, string token, string catalog, string mdx)
        {
            string body = "<Execute xmlns=\"" + XmlaNamespace + "\"><Command><Statement>" + SecurityElement.Escape(mdx)
                + "</Statement></Command><Properties><PropertyList>" + CatalogProperty(catalog)
                + "<Format>Multidimensional</Format><AxisFormat>TupleFormat</AxisFormat></PropertyList></Properties></Execute>";
            return PostAsync(engineXmlaUrl, token, "Execute", body, "Failed to resolve members");
        }

        private static string CatalogProperty(string catalog)
            => catalog == null ? "" : "<Catalog>" + SecurityElement.Escape(catalog) + "</Catalog>";

        /// <summary>
        /// POSTs one SOAP request and returns the response text. A 401 is reported through
        /// <see cref="Helper.NotifyAuthenticationRejected"/>; a 401 or 403 is thrown as
        /// <see cref="CalmeRelAuthenticationException"/> (a 403 refuses permission, not the
        /// sign-in, so it asks for none); a SOAP fault is thrown with its fault
        /// string; any other failing status is thrown as <see cref="HttpRequestException"/>.
        /// Network failures and timeouts surface as HttpClient raises them.
        /// </summary>
        private static async Task<string> PostAsync(string engineXmlaUrl, string token, string method, string body, string failure)
        {
            string envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>";
            using (var request = new HttpRequestMessage(HttpMethod.Post, engineXmlaUrl))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Add("SOAPAction", "\"" + XmlaNamespace + ":" + method + "\"");
                request.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
                Logger.LogDebug($"XMLA {method} to {engineXmlaUrl}");

                using (var response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        Logger.LogWarning($"XMLA {method} to {engineXmlaUrl} was refused ({status})");
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                            Helper.NotifyAuthenticationRejected(engineXmlaUrl);
                        throw new CalmeRelAuthenticationException(engineXmlaUrl, status,
                            $"{failure}: the server refused the request ({status} {response.ReasonPhrase})");
                    }

                    string fault = ReadFaultString(text);
                    if (fault != null)
                        throw new Exception($"{failure}: SOAP fault: {fault}");
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"{failure}: the server answered {status} {response.ReasonPhrase}");
                    return text;
                }
            }
        }

        // The faultstring of a SOAP Fault in the body, or null when the body holds no fault.
        private static string ReadFaultString(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf("Fault", StringComparison.Ordinal) < 0) return null;
            try
            {
                var fault = XDocument.Parse(text).Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
                return fault == null ? null
                    : fault.Elements().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value ?? "(no fault string)";
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }
    }
}
