using LoginToCalmeRel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LoginToCalmeRel.Utils
{
    internal class XmlParser
    {
        private const string RowsetNamespace = "urn:schemas-microsoft-com:xml-analysis:rowset";

        public List<Catalog> ParseCatalogsFromXml(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            var ns = (XNamespace)RowsetNamespace;

            var catalogs = from row in xDoc.Descendants(ns + "row")
                           select new Catalog
                           {
                               // Catalogs have no separate id, so CATALOG_NAME serves as both Id
                               // and Name.
                               Id = row.Element(ns + "CATALOG_NAME")?.Value,
                               Name = row.Element(ns + "CATALOG_NAME")?.Value
                           };

            // Rows without a CATALOG_NAME are dropped.
            return catalogs.Where(c => !string.IsNullOrEmpty(c.Id)).ToList();
        }

        public List<Model> ParseModelsFromXml(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            var ns = (XNamespace)RowsetNamespace;

            // Only rows whose CUBE_TYPE is CUBE; other cube types the discover
            // describes are skipped.
            var models = (from row in xDoc.Descendants(ns + "row")
                          where row.Element(ns + "CUBE_TYPE")?.Value == "CUBE"
                          select new Model
                          {
                              // CUBE_NAME serves as both Id and Name, and rows without one are
                              // dropped.
                              Id = row.Element(ns + "CUBE_NAME")?.Value,
                              Name = row.Element(ns + "CUBE_NAME")?.Value
                          });

            return models.Where(m => !string.IsNullOrEmpty(m.Id)).ToList();
        }

        /// <summary>
        /// Reads the members of an execute response's data axes into a label -> UName
        /// map. Each member is indexed by its caption, its member name and its member
        /// key; the first member to claim a label keeps it. Measures are skipped, and
        /// when <paramref name="levelUniqueName"/> is given only members of that level
        /// are kept.
        /// </summary>
        public Dictionary<string, string> ParseAxisMembersFromExecuteResponse(
            string xml, string levelUniqueName = null)
        {
            var xDoc = XDocument.Parse(xml);
            var mdd = (XNamespace)"urn:schemas-microsoft-com:xml-analysis:mddataset";

            // Labels are matched ignoring case, so "East" and "EAST" count as one label and the
            // first member to claim it wins.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int seen = 0, kept = 0;

            foreach (var member in GetDataAxisMembers(xDoc, mdd))
            {
                seen++;
                string uname = GetChildValueByLocalName(member, "UName")?.Trim();
                string caption = GetChildValueByLocalName(member, "Caption")?.Trim();
                string memberName = GetChildValueByLocalName(member, "MEMBER_NAME")?.Trim();
                string key = GetChildValueByLocalName(member, "MEMBER_KEY")?.Trim();
                string levelUName = GetChildValueByLocalName(member, "LName")?.Trim();

                // Members without a UName and measure members are never entered as lookup targets.
                if (string.IsNullOrEmpty(uname)
                    || uname.StartsWith("[Measures].", StringComparison.OrdinalIgnoreCase))
                    continue;
                // When no level filter is given, members of all levels are kept.
                if (!string.IsNullOrEmpty(levelUniqueName)
                    && !string.Equals(levelUName, levelUniqueName, StringComparison.OrdinalIgnoreCase))
                    continue;
                kept++;

                // The order caption, member name, key sets the precedence within one member. For
                // example, a member with caption "2024" and key "2024" adds only one entry.
                foreach (var label in new[] { caption, memberName, key })
                {
                    if (string.IsNullOrEmpty(label) || result.ContainsKey(label)) continue;
                    result[label] = uname;
                }
            }
            Logger.LogDebug($"ParseAxisMembersFromExecuteResponse: parsed {seen} members, kept {kept} after level filter '{levelUniqueName ?? "(none)"}', {result.Count} lookup keys");
            return result;
        }

        /// <summary>
        /// UName -> caption for every member in the response's data axes. Members of
        /// [Measures] and the slicer axis are skipped; a member without a caption maps
        /// to its own UName.
        /// </summary>
        public Dictionary<string, string> ParseMemberCaptionsByUName(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            var mdd = (XNamespace)"urn:schemas-microsoft-com:xml-analysis:mddataset";
            
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var member in GetDataAxisMembers(xDoc, mdd))
            {
                string uname = GetChildValueByLocalName(member, "UName")?.Trim();
                string caption = GetChildValueByLocalName(member, "Caption")?.Trim();

                if (string.IsNullOrEmpty(uname)
                    || uname.StartsWith("[Measures].", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A UName seen again on another axis or tuple keeps its first caption.
                if (!result.ContainsKey(uname))
                    result[uname] = string.IsNullOrEmpty(caption) ? uname : caption;
            }
            return result;
        }

        // Members of every Axis under Axes except the slicer axis. Axes is looked up in
        // the mddataset namespace first, and by local name when that finds nothing.
        private static IEnumerable<XElement> GetDataAxisMembers(XDocument document, XNamespace mddNs)
        {
            var axesElements = document.Descendants(mddNs + "Axes").ToList();
            if (axesElements.Count == 0)
                axesElements = document.Descendants().Where(e => e.Name.LocalName == "Axes").ToList();

            return axesElements
                .SelectMany(a => a.Descendants().Where(e => e.Name.LocalName == "Axis"))
                .Where(ax => !string.Equals(ax.Attribute("name")?.Value,
                                            "SlicerAxis", StringComparison.OrdinalIgnoreCase))
                .SelectMany(ax => ax.Descendants().Where(e => e.Name.LocalName == "Member"));
        }

        /// <summary>
        /// Only direct children are searched, the first match wins, and the name is compared
        /// ignoring case. Returns null when the child is absent.
        /// </summary>
        private static string GetChildValueByLocalName(XElement parent, string localName)
            => parent.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value;

        public List<FilterableLevel> ParseFilterableLevelsFromXml(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            var ns = (XNamespace)RowsetNamespace;
            var result = new List<FilterableLevel>();

            foreach (var row in xDoc.Descendants(ns + "row"))
            {
                // Measures are not offered as filterable levels.
                if (string.Equals(row.Element(ns + "DIMENSION_UNIQUE_NAME")?.Value, "[Measures]",
                                  StringComparison.OrdinalIgnoreCase))
                    continue;

                // The (All) level is skipped. LEVEL_TYPE is a code, not a set of bits: geography and
                // business codes such as 0x2003 are odd too. A missing or unparsable LEVEL_TYPE
                // keeps the row.
                if (int.TryParse(row.Element(ns + "LEVEL_TYPE")?.Value, out int levelType)
                    && levelType == 1) // MDLEVEL_TYPE_ALL
                    continue;

                string levelUniqueName = row.Element(ns + "LEVEL_UNIQUE_NAME")?.Value;
                if (string.IsNullOrEmpty(levelUniqueName)) continue;

                // When LEVEL_NUMBER is missing or unreadable, the level number is 0.
                _ = int.TryParse(row.Element(ns + "LEVEL_NUMBER")?.Value, out int levelNumber);

                result.Add(new FilterableLevel
                {
                    HierarchyUniqueName = row.Element(ns + "HIERARCHY_UNIQUE_NAME")?.Value,
                    HierarchyCaption = row.Element(ns + "HIERARCHY_CAPTION")?.Value,
                    LevelUniqueName = levelUniqueName,
                    LevelCaption = row.Element(ns + "LEVEL_CAPTION")?.Value,
                    LevelNumber = levelNumber
                });
            }

            return result;
        }

        /// <summary>
        /// Level unique name -> LEVEL_IS_EXCEL_FILTERABLE for every row that carries a
        /// level name and a readable flag.
        /// </summary>
        public Dictionary<string, bool> ParseExcelFilterabilityFromXml(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            var ns = (XNamespace)RowsetNamespace;
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in xDoc.Descendants(ns + "row"))
            {
                string levelUniqueName = row.Element(ns + "LEVEL_UNIQUE_NAME")?.Value;
                if (string.IsNullOrEmpty(levelUniqueName)) continue;

                // Rows whose flag does not parse as true or false are left out, so callers must
                // choose their own default for levels that are absent. When a level name repeats,
                // the last row wins.
                if (bool.TryParse(row.Element(ns + "LEVEL_IS_EXCEL_FILTERABLE")?.Value, out bool filterable))
                    result[levelUniqueName] = filterable;
            }

            return result;
        }
    }
}
