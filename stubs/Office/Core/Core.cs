// Stand-in for the parts of Office's shared library (Microsoft.Office.Core) the add-in uses:
// CommandBars (running and probing built-in commands) and a workbook's custom XML parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Core
{
    public class CommandBars
    {
        private readonly Application app;

        internal CommandBars(Application app) { this.app = app; }

        /// <summary>Runs a built-in command; the stand-in knows "ShowQueriesAndConnections".</summary>
        public void ExecuteMso(string idMso)
        {
            if (idMso != "ShowQueriesAndConnections") throw Com.Error($"The command '{idMso}' is not available.");
            app.Window.ShowQueriesAndConnections();
        }

        /// <summary>Whether a built-in command is enabled: none is while a cell is being edited.</summary>
        public bool GetEnabledMso(string idMso) => !app.IsEditingCell;
    }

    public class CustomXMLParts : IEnumerable
    {
        internal readonly List<CustomXMLPart> List = new List<CustomXMLPart>();

        public int Count => List.Count;

        /// <summary>Adds a part holding the given XML text.</summary>
        public CustomXMLPart Add(string XML = null, object SchemaCollection = null)
        {
            var part = new CustomXMLPart(this, XML ?? string.Empty);
            List.Add(part);
            return part;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts owner;

        internal CustomXMLPart(CustomXMLParts owner, string xml)
        {
            this.owner = owner;
            XML = xml;
            try { NamespaceURI = XDocument.Parse(xml).Root?.Name.NamespaceName ?? string.Empty; }
            catch (Exception) { throw Com.Error("The custom XML part is not well-formed XML."); }
        }

        public string XML { get; }

        public string NamespaceURI { get; }

        public bool BuiltIn => false;

        public void Delete() => owner.List.Remove(this);
    }
}
