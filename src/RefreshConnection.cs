using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using LoginToCalmeRel.Forms;
using LoginToCalmeRel.Services;

namespace LoginToCalmeRel
{
    /// <summary>
    /// The CalmeRel ribbon tab: connections, refresh, schedule and filter, and when the data on
    /// screen was last refreshed. A disabled button says why in its screen tip.
    /// </summary>
    public partial class RefreshConnection
    {
        // Set while a connection file is being imported, so a second import waits.
        private bool importInProgress;

        private void RefreshConnection_Load(object sender, RibbonUIEventArgs e)
        {
            UpdateButtonStates();
        }

        /// <summary>
        /// Shows the given text on the "Last Refreshed" label.
        /// </summary>
        public void UpdateGroupLabel(string text)
        {
            labelLastRefreshed.Label = text;
        }

        /// <summary>
        /// Shows a refresh stamp: the selected pivot's own when <paramref name="pivotName"/> is
        /// given, otherwise the oldest on the sheet. A null stamp shows NA.
        /// </summary>
        public void SetLastRefreshed(DateTime? stamp, string pivotName)
        {
            UpdateGroupLabel(stamp.HasValue ? $"Last Refreshed: {stamp.Value:g}" : "Last Refreshed: NA");
            labelLastRefreshed.ScreenTip = !stamp.HasValue ? null
                : pivotName != null ? $"When PivotTable '{pivotName}' was last refreshed"
                : "The oldest refresh among this sheet's PivotTables";
        }

        /// <summary>
        /// Enables or disables the buttons that depend on the selection or on a running import.
        /// </summary>
        internal void UpdateButtonStates()
        {
            var application = Globals.ThisAddIn?.Application;
            PivotTable pivot = GetSelectedPivotTable(application);
            bool isEditingCell = application != null && ScheduledRefreshManager.IsExcelBusy(application);
            SetDisabled(buttonRefreshSelected, pivot == null ? DisabledReasons.RefreshNoPivotTable : null);
            SetDisabled(buttonFilterData, DisabledReasons.ForEditMode(isEditingCell)
                ?? DisabledReasons.ForFilterButton(pivot != null, PivotTableManager.IsCalmeRelPivotTable(pivot), pivot != null && pivot.ShowDrillIndicators));
            SetDisabled(buttonImportConnection, importInProgress ? DisabledReasons.ImportInProgress : null);
        }

        // The reason's first line is the screen tip's title and the hint its body.
        private static void SetDisabled(RibbonButton button, DisabledReason reason)
        {
            button.Enabled = reason == null;
            var parts = reason?.ToString().Split(new[] { '\n' }, 2);
            button.ScreenTip = parts?[0];
            button.SuperTip = parts != null && parts.Length > 1 ? parts[1] : null;
        }

        /// <summary>
        /// The PivotTable under the active cell, or null.
        /// </summary>
        private static PivotTable GetSelectedPivotTable(Microsoft.Office.Interop.Excel.Application application)
        {
            // Excel throws, rather than returning null, when the cell is not in a PivotTable.
            try { return application?.ActiveCell?.PivotTable; }
            catch (COMException) { return null; }
        }

        private static Workbook GetActiveWorkbook()
        {
            var workbook = Globals.ThisAddIn.Application.ActiveWorkbook;
            if (workbook == null)
                MessageBox.Show(Helper.NoActiveWorkbookMessage);
            return workbook;
        }

        private async void buttonAddConnection_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            if (workbook == null) return;
            PivotTableManager.ForgetPendingRefresh();
            var settings = ConfigurationManager.AppSettings;
            string clientId = settings["clientId"];
            await Globals.ThisAddIn.Helper.ExecuteAddConnection(workbook, clientId, settings["redirectUrl"],
                settings["authUrl"], settings["tokenUrl"], settings["engineUrl"], settings["codeChallengeMethod"] ?? "S256",
                Helper.BuildScopes(settings["scopes"], clientId), settings["defaultServerUrl"]);
            UpdateButtonStates();
        }

        private async void buttonImportConnection_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            if (workbook == null) return;
            string path;
            using (var dialog = new OpenFileDialog
            {
                Title = "Import Connection File",
                Filter = "Office Data Connection files (*.odc)|*.odc",
                InitialDirectory = ExcelService.OdcDirectory
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                path = dialog.FileName;
            }
            PivotTableManager.ForgetPendingRefresh();
            importInProgress = true;
            UpdateButtonStates();
            try
            {
                await new ConnectionFileImporter(Globals.ThisAddIn.Helper).ImportAsync(workbook, path);
            }
            finally
            {
                importInProgress = false;
                UpdateButtonStates();
            }
        }

        private void buttonEditConnections_Click(object sender, RibbonControlEventArgs e)
        {
            Globals.ThisAddIn.Helper.ExecuteEditConnections();
        }

        private async void buttonRefreshSelected_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            var pivot = GetSelectedPivotTable(Globals.ThisAddIn.Application);
            if (workbook == null || pivot == null) return;
            PivotTableManager.ForgetPendingRefresh();
            await Globals.ThisAddIn.Helper.PivotTableManager.AuthenticateAndRefreshSelectedAsync(workbook, pivot);
            UpdateButtonStates();
        }

        private async void buttonRefreshAll_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            if (workbook == null) return;
            PivotTableManager.ForgetPendingRefresh();
            await Globals.ThisAddIn.Helper.PivotTableManager.AuthenticateAndRefreshAllAsync(workbook);
            UpdateButtonStates();
        }

        private void buttonFilterData_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            var pivot = GetSelectedPivotTable(Globals.ThisAddIn.Application);
            if (workbook == null || pivot == null) return;
            // Modeless, so the user can still pick cells on the sheet.
            new FilterDataForm(Globals.ThisAddIn.Helper.PivotTableManager, workbook, pivot).Show();
        }

        private void buttonScheduleRefresh_Click(object sender, RibbonControlEventArgs e)
        {
            var workbook = GetActiveWorkbook();
            if (workbook == null) return;
            var manager = Globals.ThisAddIn.ScheduledRefreshManager;
            using (var form = new ScheduleRefreshForm(manager.GetSchedule(workbook), manager.GetRepeatDaily(workbook), manager.GetKeepAwake(workbook)))
            {
                // "Turn off schedule" closes with OK and no time, which disarms the schedule.
                if (form.ShowDialog() == DialogResult.OK)
                    manager.SetSchedule(workbook, form.ScheduledAt, form.RepeatDaily, form.KeepAwake);
            }
        }
    }
}
