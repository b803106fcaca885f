// Stand-in for the CalmeRel XMLA engine: SOAP Discover and Execute requests answered from the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalmeRelServerStandIn
{
    /// <summary>
    /// POST /xmla. The token comes as a Bearer header or, with passwordAsJwt=true on the URL, as the
    /// Basic password. Answers Discover DBSCHEMA_CATALOGS, MDSCHEMA_CUBES, MDSCHEMA_HIERARCHIES and
    /// MDSCHEMA_LEVELS, and Execute of the two MDX shapes the add-in sends (FILTER on a level's
    /// members by caption, name or key; a set of member unique names). 401 for a missing or invalid
    /// token, 403 for a catalog the model does not grant the user, a SOAP fault for anything else.
    /// </summary>
    public static class Xmla
    {
        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace XmlaNs = "urn:schemas-microsoft-com:xml-analysis";
        private static readonly XNamespace RowsetNs = "urn:schemas-microsoft-com:xml-analysis:rowset";
        private static readonly XNamespace MddNs = "urn:schemas-microsoft-com:xml-analysis:mddataset";

        private static readonly Regex SelectShape = new Regex(
            @"^\s*SELECT\s*\{\s*\}\s*ON\s+COLUMNS\s*,\s*(?<rows>.+?)\s+(?:DIMENSION\s+PROPERTIES\s+(?<props>[\w\s,]+?)\s+)?ON\s+ROWS\s+FROM\s+\[(?<cube>(?:[^\]]|\]\])+)\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex FilterShape = new Regex(@"^FILTER\(\s*(?<level>.+?)\.MEMBERS\s*,(?<cond>.*)\)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\.Properties\(""(?<prop>\w+)""\)\s*=\s*""(?<value>(?:[^""]|"""")*)""",
            RegexOptions.IgnoreCase);
        private static readonly Regex UniqueName = new Regex(@"\[(?:[^\]]|\]\])*\](?:\.&?\[(?:[^\]]|\]\])*\])*");

        private sealed class Refused : Exception { }

        private sealed class Member
        {
            public XElement Element, Hierarchy;
            public string UName, LevelUName;
            public int LevelNumber;
        }

        public static void Handle(HttpListenerContext ctx, StandInServer server)
        {
            string token = ReadToken(ctx.Request);
            string user = token == null ? null : server.ValidateAccessToken(token);
            if (user == null)
            {
                // A real HTTP server that answers 401 also sends a WWW-Authenticate header naming
                // the schemes it accepts; this stub sends only the status code, with no header and
                // no body.
                Reply(ctx, 401, null);
                return;
            }
            try
            {
                var command = XDocument.Load(ctx.Request.InputStream).Root.Element(SoapNs + "Body")?.Elements()
                    .FirstOrDefault(e => e.Name == XmlaNs + "Discover" || e.Name == XmlaNs + "Execute")
                    ?? throw new Exception("The request holds no XMLA Discover or Execute");
                var model = XDocument.Load(server.Options.ModelPath).Root;
                var granted = model.Elements("catalog")
                    .Where(c => ((string)c.Attribute("users") ?? "").Split(' ').Contains(user, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                // Only CATALOG_NAME and CUBE_NAME are read from the restrictions. Any other
                // restriction, such as HIERARCHY_UNIQUE_NAME or LEVEL_UNIQUE_NAME, is ignored, so
                // every matching row of the catalog or cube comes back, whereas in XMLA each
                // restriction filters the rowset.
                var restrictions = command.Element(XmlaNs + "Restrictions")?.Element(XmlaNs + "RestrictionList");
                string catalogName = (string)restrictions?.Element(XmlaNs + "CATALOG_NAME")
                    ?? (string)command.Element(XmlaNs + "Properties")?.Element(XmlaNs + "PropertyList")?.Element(XmlaNs + "Catalog");

                XElement root;
                if (command.Name == XmlaNs + "Discover" && (string)command.Element(XmlaNs + "RequestType") == "DBSCHEMA_CATALOGS")
                {
                    // A user granted no catalog at all is not permitted on this server.
                    if (granted.Count == 0) throw new Refused();
                    root = Root(granted.Where(c => catalogName == null || Is(c, catalogName))
                        .Select(c => Row(("CATALOG_NAME", Name(c)))));
                }
                else
                {
                    var catalog = granted.FirstOrDefault(c => Is(c, catalogName ?? "")) ?? throw new Refused();
                    root = command.Name == XmlaNs + "Execute"
                        ? Execute(catalog, (string)command.Element(XmlaNs + "Command")?.Element(XmlaNs + "Statement") ?? "")
                        : Discover(catalog, (string)command.Element(XmlaNs + "RequestType"),
                                   (string)restrictions?.Element(XmlaNs + "CUBE_NAME"));
                }
                Reply(ctx, 200, new XElement(XmlaNs + (command.Name.LocalName + "Response"), new XElement(XmlaNs + "return", root)));
            }
            catch (Refused)
            {
                Reply(ctx, 403, null);
            }
            catch (Exception ex)
            {
                Reply(ctx, 500, new XElement(SoapNs + "Fault",
                    new XElement("faultcode", "XMLAnalysisError"), new XElement("faultstring", ex.Message)));
            }
        }

        private static string ReadToken(HttpListenerRequest request)
        {
            string auth = request.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return auth.Substring(7).Trim();
            if (!auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(request.QueryString["passwordAsJwt"], "true", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                return pair.Substring(pair.IndexOf(':') + 1);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static XElement Discover(XElement catalog, string requestType, string cubeName)
        {
            string catalogName = Name(catalog);
            var cubes = catalog.Elements("cube").Where(c => cubeName == null || Is(c, cubeName)).ToList();
            switch (requestType)
            {
                case "MDSCHEMA_CUBES":
                    return Root(cubes.Select(c => Row(("CATALOG_NAME", catalogName), ("CUBE_NAME", Name(c)),
                        ("CUBE_TYPE", "CUBE"), ("CUBE_CAPTION", Name(c)))));
                case "MDSCHEMA_HIERARCHIES":
                    return Root(cubes.SelectMany(c => Hierarchies(c).Select(h => Row(
                        ("CATALOG_NAME", catalogName), ("CUBE_NAME", Name(c)),
                        ("DIMENSION_UNIQUE_NAME", DimensionUName(h)), ("HIERARCHY_NAME", Name(h)),
                        ("HIERARCHY_UNIQUE_NAME", HierarchyUName(h)), ("HIERARCHY_CAPTION", Name(h))))));
                case "MDSCHEMA_LEVELS":
                    return Root(cubes.SelectMany(c => Hierarchies(c).SelectMany(h => Levels(h).Select((l, n) => Row(
                        ("CATALOG_NAME", catalogName), ("CUBE_NAME", Name(c)),
                        ("DIMENSION_UNIQUE_NAME", DimensionUName(h)), ("HIERARCHY_UNIQUE_NAME", HierarchyUName(h)),
                        ("HIERARCHY_CAPTION", Name(h)), ("LEVEL_NAME", Name(l)), ("LEVEL_UNIQUE_NAME", LevelUName(h, l)),
                        ("LEVEL_CAPTION", Name(l)), ("LEVEL_NUMBER", n),
                        ("LEVEL_TYPE", l.Name == "all" ? 1 : (int?)l.Attribute("type") ?? 0),
                        ("LEVEL_IS_EXCEL_FILTERABLE", (string)l.Attribute("excelFilterable") ?? "true"))))));
                default:
                    // A real XMLA server also answers other schema rowsets, such as
                    // MDSCHEMA_DIMENSIONS or MDSCHEMA_MEMBERS; here they end in a SOAP fault.
                    throw new Exception("Unsupported Discover request type '" + requestType + "'");
            }
        }

        private static XElement Execute(XElement catalog, string mdx)
        {
            var select = SelectShape.Match(mdx);
            if (!select.Success) throw new Exception("Unsupported MDX statement");
            string cubeName = select.Groups["cube"].Value.Replace("]]", "]");
            var cube = catalog.Elements("cube").FirstOrDefault(c => Is(c, cubeName))
                ?? throw new Exception("The cube '" + cubeName + "' does not exist");

            var members = cube.Elements("hierarchy").SelectMany(h => h.Elements("level").SelectMany((l, i) =>
                l.Elements("member").Select(m => new Member
                {
                    Element = m, Hierarchy = h, LevelUName = LevelUName(h, l), LevelNumber = i + 1,
                    UName = LevelUName(h, l) + ".&[" + (string)m.Attribute("key") + "]"
                }))).ToList();

            string rows = select.Groups["rows"].Value.Trim();
            IEnumerable<Member> picked;
            var filter = FilterShape.Match(rows);
            if (filter.Success)
            {
                string level = filter.Groups["level"].Value.Trim();
                var conditions = Condition.Matches(filter.Groups["cond"].Value).Cast<Match>()
                    .Select(c => (prop: c.Groups["prop"].Value, value: c.Groups["value"].Value.Replace("\"\"", "\""))).ToList();
                // The operators between the conditions are never read. A member passes when any
                // one Properties("...") = "..." test holds, so an AND acts as an OR here, unlike
                // MDX, and the values are compared without regard to case.
                picked = members.Where(m => string.Equals(m.LevelUName, level, StringComparison.OrdinalIgnoreCase)
                    && conditions.Any(c => string.Equals(Property(m, c.prop), c.value, StringComparison.OrdinalIgnoreCase)));
            }
            else if (rows.StartsWith("{") && rows.EndsWith("}"))
            {
                // Members the cube does not have are left out, as with MdxMissingMemberMode=Ignore.
                picked = UniqueName.Matches(rows).Cast<Match>()
                    .Select(u => members.FirstOrDefault(m => string.Equals(m.UName, u.Value, StringComparison.OrdinalIgnoreCase)))
                    .Where(m => m != null);
            }
            else throw new Exception("Unsupported row axis '" + rows + "'");

            var properties = select.Groups["props"].Value.Split(',').Select(p => p.Trim().ToUpperInvariant())
                .Where(p => p.Length > 0).ToList();
            var tuples = picked.Select(m => new XElement(MddNs + "Tuple", new XElement(MddNs + "Member",
                new XAttribute("Hierarchy", HierarchyUName(m.Hierarchy)),
                new XElement(MddNs + "UName", m.UName),
                new XElement(MddNs + "Caption", Property(m, "MEMBER_CAPTION")),
                new XElement(MddNs + "LName", m.LevelUName),
                new XElement(MddNs + "LNum", m.LevelNumber),
                properties.Select(p => new XElement(MddNs + p, Property(m, p))))));
            return new XElement(MddNs + "root",
                new XElement(MddNs + "Axes",
                    new XElement(MddNs + "Axis", new XAttribute("name", "Axis0"), new XElement(MddNs + "Tuples")),
                    new XElement(MddNs + "Axis", new XAttribute("name", "Axis1"), new XElement(MddNs + "Tuples", tuples))),
                new XElement(MddNs + "CellData"));
        }

        private static string Property(Member m, string property)
        {
            switch (property.ToUpperInvariant())
            {
                case "MEMBER_CAPTION": return (string)m.Element.Attribute("caption") ?? (string)m.Element.Attribute("name");
                case "MEMBER_NAME": return (string)m.Element.Attribute("name");
                case "MEMBER_KEY": return (string)m.Element.Attribute("key");
                // MDX engines also answer intrinsic properties such as LEVEL_NUMBER or
                // PARENT_UNIQUE_NAME. This stub knows only these three, and any other turns the
                // whole request into a SOAP fault.
                default: throw new Exception("Unsupported member property '" + property + "'");
            }
        }

        // The cube's measures (as one hierarchy, when it has any) and its hierarchies.
        private static IEnumerable<XElement> Hierarchies(XElement cube)
            => (cube.Elements("measure").Any() ? new[] { new XElement("measures", new XAttribute("name", "Measures")) }
                : new XElement[0]).Concat(cube.Elements("hierarchy"));

        // A hierarchy's levels: the measures level, or the (All) level and then the model's levels.
        private static IEnumerable<XElement> Levels(XElement hierarchy)
            => hierarchy.Name == "measures" ? new[] { new XElement("level", new XAttribute("name", "MeasuresLevel")) }
                : new[] { new XElement("all", new XAttribute("name", "(All)")) }.Concat(hierarchy.Elements("level"));

        private static string DimensionUName(XElement h) => "[" + ((string)h.Attribute("dimension") ?? Name(h)) + "]";

        private static string HierarchyUName(XElement h)
            => h.Name == "measures" ? "[Measures]" : DimensionUName(h) + ".[" + Name(h) + "]";

        private static string LevelUName(XElement h, XElement l) => HierarchyUName(h) + ".[" + Name(l) + "]";

        private static string Name(XElement e) => (string)e.Attribute("name");

        private static bool Is(XElement e, string name) => string.Equals(Name(e), name, StringComparison.OrdinalIgnoreCase);

        private static XElement Root(IEnumerable<XElement> rows) => new XElement(RowsetNs + "root", rows);

        private static XElement Row(params (string column, object value)[] columns)
            => new XElement(RowsetNs + "row", columns.Select(c => new XElement(RowsetNs + c.column, c.value)));

        private static void Reply(HttpListenerContext ctx, int status, XElement body)
        {
            var response = ctx.Response;
            response.StatusCode = status;
            if (body != null)
            {
                var envelope = new XDocument(new XElement(SoapNs + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soap", SoapNs.NamespaceName), new XElement(SoapNs + "Body", body)));
                byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                response.ContentType = "text/xml; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
