// Stand-in for excel.exe starting with the add-in loaded (Excel and the VSTO runtime's part): makes
// the stand-in Excel application, loads the add-in in its own AppDomain with its own config file,
// raises Startup, opens the files named on the command line, shows the window, and raises
// Shutdown when the window closes.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LoginToCalmeRel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public static class Program
    {
        public const string ConfigFileName = "calmerelPlugin.config";

        [STAThread]
        public static int Main(string[] args)
        {
            // As VSTO does, the add-in runs in an AppDomain whose config file is the add-in's own.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                var setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, ConfigFileName) };
                return AppDomain.CreateDomain("LoginToCalmeRel", null, setup).ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }

            var (application, addIn) = Start(args);
            // As excel.exe started without a file, the window opens on a blank workbook.
            if (args.Length == 0) application.Workbooks.Add();
            System.Windows.Forms.Application.Run(application.Window);
            addIn.RaiseShutdown();
            return 0;
        }

        /// <summary>
        /// The host's part up to the message loop: loads the add-in, raises its Startup on this
        /// (UI) thread, then opens the files as Excel opens its command line's.
        /// </summary>
        public static (Excel.Application application, ThisAddIn addIn) Start(string[] files)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var application = new Excel.Application();
            var addIn = new ThisAddIn();
            addIn.Load(application, "LoginToCalmeRel");
            addIn.RaiseStartup();
            foreach (string file in files)
                application.Workbooks.Open(file);
            return (application, addIn);
        }
    }
}
