// Stand-in for Excel's Application.COMAddIns (Microsoft.Office.Core.COMAddIns / COMAddIn): the
// loaded add-ins, each with the automation object it handed out, as macros reach it.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public class COMAddIn
    {
        public string ProgId { get; internal set; }
        public object Object { get; internal set; }
    }

    public class COMAddIns
    {
        private readonly List<COMAddIn> addIns = new List<COMAddIn>();

        public int Count => addIns.Count;

        /// <summary>By ProgId, or by 1-based position.</summary>
        public COMAddIn Item(object Index) =>
            Index is int i ? addIns[i - 1] : addIns.First(a => a.ProgId == (string)Index);

        internal void Add(string progId, object automationObject) =>
            addIns.Add(new COMAddIn { ProgId = progId, Object = automationObject });
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        private Microsoft.Office.Core.COMAddIns comAddIns;

        public Microsoft.Office.Core.COMAddIns COMAddIns => comAddIns ?? (comAddIns = new Microsoft.Office.Core.COMAddIns());
    }
}
