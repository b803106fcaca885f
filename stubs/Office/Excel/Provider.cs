// Stand-in for two things Excel relies on outside its object model: the .odc connection file
// (an HTML page whose <xml> block holds odc:OfficeDataConnection) and the MSOLAP OLE DB
// provider's part of a refresh (one XMLA Discover of the cube's hierarchies over HTTP, with
// User ID/Password as Basic credentials).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class OdcFile
    {
        internal string ConnectionString, CommandType, CommandText, Description, SavePassword;

        internal static bool IsOdc(string path) =>
            string.Equals(Path.GetExtension(path), ".odc", StringComparison.OrdinalIgnoreCase);

        internal static OdcFile Read(string path)
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception ex) { throw Com.Error($"Cannot read the connection file '{path}': {ex.Message}"); }
            var odc = new OdcFile
            {
                ConnectionString = Element(text, "ConnectionString"),
                CommandType = Element(text, "CommandType"),
                CommandText = Element(text, "CommandText"),
                Description = Element(text, "Description"),
                SavePassword = Element(text, "SavePassword"),
            };
            if (odc.ConnectionString == null) throw Com.Error($"'{path}' is not a connection file.");
            return odc;
        }

        internal void ApplyTo(OLEDBConnection c)
        {
            c.Connection = ConnectionString.StartsWith("OLEDB;", StringComparison.OrdinalIgnoreCase)
                ? ConnectionString : "OLEDB;" + ConnectionString;
            if (string.Equals(CommandType, "Cube", StringComparison.OrdinalIgnoreCase)) c.CommandType = XlCmdType.xlCmdCube;
            c.CommandText = CommandText ?? string.Empty;
            c.SavePassword = string.Equals(SavePassword, "True", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Write(string path, OLEDBConnection c, string description)
        {
            var cs = c.Connection ?? string.Empty;
            if (cs.StartsWith("OLEDB;", StringComparison.OrdinalIgnoreCase)) cs = cs.Substring(6);
            string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            // The file always gets CommandType Cube and ProgId ODC.Cube, whatever the connection's
            // CommandType is. Excel writes the connection's own command type.
            var html = new StringBuilder()
                .AppendLine("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns=\"http://www.w3.org/TR/REC-html40\">")
                .AppendLine("<head>")
                .AppendLine("<meta http-equiv=Content-Type content=\"text/x-ms-odc; charset=utf-8\">")
                .AppendLine("<meta name=ProgId content=ODC.Cube>")
                .AppendLine("<title>" + E(Path.GetFileNameWithoutExtension(path)) + "</title>")
                .AppendLine("<xml id=docprops><o:DocumentProperties><o:Description>" + E(description) + "</o:Description></o:DocumentProperties></xml>")
                .AppendLine("<xml id=msodc><odc:OfficeDataConnection xmlns:odc=\"urn:schemas-microsoft-com:office:odc\">")
                .AppendLine(" <odc:Connection odc:Type=\"OLEDB\">")
                .AppendLine("  <odc:ConnectionString>" + E(cs) + "</odc:ConnectionString>")
                .AppendLine("  <odc:CommandType>Cube</odc:CommandType>")
                .AppendLine("  <odc:CommandText>" + E(c.CommandText) + "</odc:CommandText>")
                .AppendLine(" </odc:Connection>")
                .AppendLine(" <odc:SavePassword>" + (c.SavePassword ? "True" : "False") + "</odc:SavePassword>")
                .AppendLine("</odc:OfficeDataConnection></xml>")
                .AppendLine("</head>")
                .AppendLine("<body></body>")
                .AppendLine("</html>");
            try { File.WriteAllText(path, html.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { throw Com.Error($"Cannot write the connection file '{path}': {ex.Message}"); }
        }

        private static string Element(string text, string localName)
        {
            var m = Regex.Match(text, $@"<(?:\w+:)?{localName}(?:\s[^>]*)?>(.*?)</(?:\w+:)?{localName}>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : null;
        }
    }

    internal sealed class Hierarchy
    {
        internal string UniqueName, Caption;
        internal readonly List<string> Levels = new List<string>();
    }

    internal static class OleDbProvider
    {
        private const string XmlaNs = "urn:schemas-microsoft-com:xml-analysis";
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>The connection string's key=value pairs (keys case-insensitive, "OLEDB;" prefix skipped).</summary>
        internal static Dictionary<string, string> Parse(string cs)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each value is cut at every semicolon, even inside quotes, and the quotes are only
            // trimmed from the ends of each piece. OLE DB connection-string syntax lets a quoted
            // value hold semicolons.
            foreach (var part in (cs ?? string.Empty).Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                map[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim().Trim('"');
            }
            return map;
        }

        internal static bool IsOlap(string cs) =>
            Parse(cs).TryGetValue("Provider", out var p) && p.StartsWith("MSOLAP", StringComparison.OrdinalIgnoreCase);

        /// <summary>The cube's hierarchies with their levels, from one XMLA Discover MDSCHEMA_LEVELS for the
        /// connection's catalog and cube (its rows name each level's hierarchy, so one request gives both).
        /// Throws a COMException when the server refuses, answers a fault or cannot be reached.</summary>
        internal static List<Hierarchy> DiscoverHierarchies(string cs, string commandText)
        {
            var keys = Parse(cs);
            keys.TryGetValue("Data Source", out var url);
            keys.TryGetValue("Initial Catalog", out var catalog);
            keys.TryGetValue("User ID", out var user);
            keys.TryGetValue("Password", out var password);
            var cube = !string.IsNullOrEmpty(commandText) ? commandText : keys.TryGetValue("Cube", out var c) ? c : null;
            // Only an absolute http or https URL is accepted as Data Source in this stub. The
            // MSOLAP provider also connects to a plain server name without HTTP.
            if (!Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http"))
                throw Com.Error($"The data source '{url}' cannot be reached.", unchecked((int)0x80004005));

            XNamespace x = XmlaNs, s = SoapNs;
            var body = new XElement(s + "Envelope", new XElement(s + "Body",
                new XElement(x + "Discover",
                    new XElement(x + "RequestType", "MDSCHEMA_LEVELS"),
                    new XElement(x + "Restrictions", new XElement(x + "RestrictionList",
                        new XElement(x + "CATALOG_NAME", catalog ?? string.Empty),
                        new XElement(x + "CUBE_NAME", cube ?? string.Empty))),
                    new XElement(x + "Properties", new XElement(x + "PropertyList",
                        new XElement(x + "Catalog", catalog ?? string.Empty))))));

            string answer;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers["SOAPAction"] = "\"" + XmlaNs + ":Discover\"";
                request.Headers[HttpRequestHeader.Authorization] =
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((user ?? string.Empty) + ":" + (password ?? string.Empty)));
                request.Timeout = 60000;
                var bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) answer = reader.ReadToEnd();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse refused)
            {
                int code = (int)refused.StatusCode;
                string text;
                using (var reader = new StreamReader(refused.GetResponseStream())) text = reader.ReadToEnd();
                refused.Dispose();
                if (code == 401 || code == 403)
                    throw Com.Error($"The server refused the credentials (HTTP {code}).", unchecked((int)0x80004005));
                throw Com.Error(FaultText(text) ?? $"The server answered HTTP {code}.", unchecked((int)0x80004005));
            }
            catch (WebException ex)
            {
                throw Com.Error($"The data source '{url}' cannot be reached: {ex.Message}", unchecked((int)0x80004005));
            }

            var fault = FaultText(answer);
            if (fault != null) throw Com.Error(fault, unchecked((int)0x80004005));
            var hierarchies = new List<Hierarchy>();
            var rows = XDocument.Parse(answer).Descendants().Where(e => e.Name.LocalName == "row")
                .OrderBy(r => int.TryParse(Field(r, "LEVEL_NUMBER"), out var n) ? n : 0);
            foreach (var row in rows)
            {
                string name = Field(row, "HIERARCHY_UNIQUE_NAME"), level = Field(row, "LEVEL_UNIQUE_NAME");
                // The (All) level and the measures are not fields of the PivotTable.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(level) || Field(row, "LEVEL_TYPE") == "1"
                    || name.StartsWith("[Measures]", StringComparison.OrdinalIgnoreCase)) continue;
                var h = hierarchies.FirstOrDefault(x => x.UniqueName == name);
                if (h == null) hierarchies.Add(h = new Hierarchy { UniqueName = name, Caption = Field(row, "HIERARCHY_CAPTION") });
                h.Levels.Add(level);
            }
            return hierarchies;
        }

        private static string Field(XElement row, string name) =>
            row.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        private static string FaultText(string xml)
        {
            try
            {
                var fault = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
                if (fault == null) return null;
                return fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value ?? "The server returned a fault.";
            }
            catch (Exception) { return null; }
        }
    }
}
