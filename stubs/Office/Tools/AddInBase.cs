// Stand-in for VSTO's add-in runtime (Microsoft.Office.Tools.AddInBase): the host hands the add-in
// its application, publishes its automation object in COMAddIns, draws its ribbons in the Excel
// window's ribbon panel, and raises Startup and Shutdown.
using System;
using Microsoft.Office.Tools.Ribbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public event EventHandler Startup;

        public event EventHandler Shutdown;

        /// <summary>The application the host loaded the add-in into.</summary>
        protected Excel.Application HostApplication { get; private set; }

        /// <summary>The host's part at load, before Startup.</summary>
        public void Load(Excel.Application application, string progId)
        {
            HostApplication = application;
            Initialize();
            application.COMAddIns.Add(progId, RequestComAddInAutomationService());
            foreach (var ribbon in CreateRibbonObjects())
                ribbon.Render(application.Window.RibbonHost);
        }

        public void RaiseStartup() => Startup?.Invoke(this, EventArgs.Empty);

        public void RaiseShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        protected virtual void Initialize() { }

        /// <summary>The object macros reach as COMAddIns(progId).Object.</summary>
        protected virtual object RequestComAddInAutomationService() => null;

        protected virtual RibbonBase[] CreateRibbonObjects() => new RibbonBase[0];
    }
}
