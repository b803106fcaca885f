namespace LoginToCalmeRel.Models
{
    public class FilterableLevel
    {
        public string HierarchyUniqueName { get; set; }
        public string HierarchyCaption { get; set; }
        public string LevelUniqueName { get; set; }
        public string LevelCaption { get; set; }
        public int LevelNumber { get; set; }
        /// <summary>
        /// Defaults to true. XmlParser.ParseFilterableLevelsFromXml does not set it, so it stays true
        /// unless a caller applies the filterability map.
        /// </summary>
        public bool IsExcelFilterable { get; set; } = true;
    }
}
