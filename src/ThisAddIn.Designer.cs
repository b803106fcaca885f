namespace LoginToCalmeRel
{
    /// <summary>
    /// The add-in class the Office host loads.
    /// </summary>
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        internal Microsoft.Office.Interop.Excel.Application Application;

        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.HostApplication;
            Globals.ThisAddIn = this;
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        protected override Microsoft.Office.Tools.Ribbon.RibbonBase[] CreateRibbonObjects()
        {
            return new Microsoft.Office.Tools.Ribbon.RibbonBase[] { Globals.Ribbons.RefreshConnection };
        }
    }

    /// <summary>
    /// The add-in and its ribbons, for code that has no reference to them.
    /// </summary>
    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        private static ThisRibbonCollection _ThisRibbonCollection;

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null)
                {
                    _ThisRibbonCollection = new ThisRibbonCollection();
                }
                return _ThisRibbonCollection;
            }
        }
    }

    internal sealed partial class ThisRibbonCollection
    {
        private RefreshConnection _RefreshConnection;

        internal RefreshConnection RefreshConnection
        {
            get
            {
                if (_RefreshConnection == null)
                {
                    _RefreshConnection = new RefreshConnection();
                }
                return _RefreshConnection;
            }
        }
    }
}
