using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using LoginToCalmeRel.Services;

namespace LoginToCalmeRel
{
    /// <summary>
    /// The add-in's start: logging, the session's Helper, Excel's events, the session keep-alive
    /// and the scheduled refresh timer.
    /// </summary>
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// How often the scheduled refresh timer looks for a due run. Under a minute, so a run
        /// starts inside the short window a wake timer gives an unattended computer.
        /// </summary>
        private const int ScheduleTickMilliseconds = 30000;

        private Helper helper;
        private System.Windows.Forms.Timer keepAliveTimer;
        private System.Windows.Forms.Timer scheduleTimer;
        private bool signInPromptInFlight;

        /// <summary>
        /// When the user last acted in Excel. The sign-in prompt waits until they are present.
        /// </summary>
        private DateTime lastUserActivity = DateTime.Now;

        /// <summary>
        /// The one Helper of this session, which macros also reach as the automation object.
        /// </summary>
        internal Helper Helper => helper ?? (helper = new Helper());

        internal ScheduledRefreshManager ScheduledRefreshManager { get; private set; }

        /// <summary>
        /// Shows the user a message. Injected so tests can see what the user is told without a
        /// dialog appearing.
        /// </summary>
        internal Action<string, string, MessageBoxIcon> ShowMessage = (text, caption, icon) =>
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);

        protected override object RequestComAddInAutomationService() => Helper;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            LoggerConfiguration.Initialize();
            Logger.LogInfo("CalmeRel add-in starting");
            // Set on the UI thread, which the setter records as the main thread.
            Helper.MainThreadContext = SynchronizationContext.Current;
            if (!Helper.PersistRefreshTokenEnabled)
                Helper.TokenStore.DeleteAll();

            // Runs before Excel opens the files on its command line, so a CalmeRel .odc there is
            // signed in first.
            Helper.OdcPrewarm = new OdcPrewarm();
            Helper.OdcPrewarm.Run(Helper, Application);

            Application.WorkbookOpen += Application_WorkbookOpen;
            Application.WorkbookBeforeSave += Application_WorkbookBeforeSave;
            Application.WorkbookBeforeClose += Application_WorkbookBeforeClose;
            Application.WorkbookActivate += Application_WorkbookActivate;
            Application.SheetActivate += Application_SheetActivate;
            Application.SheetSelectionChange += Application_SheetSelectionChange;
            Application.SheetBeforeDoubleClick += Application_SheetBeforeDoubleClick;
            Application.SheetPivotTableUpdate += Application_SheetPivotTableUpdate;

            ScheduledRefreshManager = new ScheduledRefreshManager(Application);
            // The manager leaves marshalling to its subscribers: the result is shown on the UI thread.
            ScheduledRefreshManager.RunCompleted += record =>
                Helper.MainThreadContext?.Post(_ => ShowScheduledRefreshResult(record), null);
            scheduleTimer = new System.Windows.Forms.Timer { Interval = ScheduleTickMilliseconds };
            scheduleTimer.Tick += (s, args) => ScheduledRefreshManager.OnTimerTick();
            scheduleTimer.Start();

            StartKeepAlive();
            UpdateSelectionState();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            keepAliveTimer?.Stop();
            scheduleTimer?.Stop();
            ScheduledRefreshManager?.ReleaseKeepAwake();
            Logger.LogInfo("CalmeRel add-in shut down");
            LoggerConfiguration.Close();
        }

        /// <summary>
        /// The active sheet, or null when no workbook is open or a chart sheet is active.
        /// </summary>
        internal Worksheet GetActiveWorksheet() => Application.ActiveSheet as Worksheet;

        private void Application_WorkbookOpen(Workbook wb)
        {
            Helper.Application_WorkbookOpen(wb);
            ScheduledRefreshManager.HydrateFromWorkbook(wb);
        }

        private void Application_WorkbookBeforeSave(Workbook wb, bool saveAsUI, ref bool cancel)
        {
            FilterStateStore.PersistFilterState(wb);
        }

        private void Application_WorkbookBeforeClose(Workbook wb, ref bool cancel)
        {
            PivotTableManager.ForgetWorkbookState(wb);
            // Once the workbook has gone, the ribbon follows whatever is active then.
            Helper.MainThreadContext?.Post(_ => UpdateSelectionState(), null);
        }

        private void Application_WorkbookActivate(Workbook wb)
        {
            Helper.ApplyCachedTokensToWorkbook(wb);
            UpdateSelectionState();
        }

        private void Application_SheetActivate(object sh)
        {
            UpdateSelectionState();
        }

        private void Application_SheetSelectionChange(object sh, Range target)
        {
            lastUserActivity = DateTime.Now;
            Helper.ConnectionTracker.UpdateForSelection(target);
            Globals.Ribbons.RefreshConnection.UpdateButtonStates();
        }

        private void Application_SheetBeforeDoubleClick(object sh, Range target, ref bool cancel)
        {
            lastUserActivity = DateTime.Now;
            // A double-click on a blocked CalmeRel pivot starts the sign-in instead.
            if (Helper.PivotTableManager.HandlePivotTableDoubleClick(sh as Worksheet, target))
                cancel = true;
        }

        private void Application_SheetPivotTableUpdate(object sh, PivotTable target)
        {
            PivotTableManager.SyncFilterStateAfterPivotChange((sh as Worksheet)?.Parent as Workbook, target);
            // A refresh raises this too, so the stamp is read again for the sheet on screen.
            var sheet = GetActiveWorksheet();
            if (sheet != null)
                Helper.ConnectionTracker.GetStalestConnectionTimestampInSheet(sheet);
            Globals.Ribbons.RefreshConnection.UpdateButtonStates();
        }

        /// <summary>
        /// Publishes the "Last Refreshed" stamp and the ribbon's button states for what is active.
        /// </summary>
        private void UpdateSelectionState()
        {
            lastUserActivity = DateTime.Now;
            var sheet = GetActiveWorksheet();
            if (sheet == null)
                Helper.ConnectionTracker.Clear();
            else if (Application.Selection is Range range)
                Helper.ConnectionTracker.UpdateForSelection(range);
            else
                Helper.ConnectionTracker.UpdateForNonRangeSelection(sheet);
            Globals.Ribbons.RefreshConnection.UpdateButtonStates();
        }

        /// <summary>
        /// The engine refused a datasource's token: the refused token is dropped, so the next
        /// refresh signs in instead of sending it again, and the user is asked to sign in.
        /// </summary>
        internal void ReportAuthenticationRejected(string serverUrl)
        {
            Logger.LogInfo($"'{serverUrl}' refused the current sign-in");
            // Only the access token was refused, so a stored refresh token is left on disk.
            Helper.InvalidateSessionToken(serverUrl, null);
            BlockUntilSignedIn(serverUrl);
            PromptForSignInIfDue();
        }

        /// <summary>
        /// A lost session's pivots wait for a new sign-in, which a double-click on one starts; the
        /// keep-alive skips the datasource until the sign-in restores it.
        /// </summary>
        private void BlockUntilSignedIn(string serverUrl)
        {
            SessionKeepAlive.MarkBlocked(serverUrl);
            foreach (Workbook wb in Application.Workbooks)
                Helper.PivotTableManager.BlockPivotTablesForDatasource(wb, serverUrl);
            SessionKeepAlive.MarkSignInRequired(serverUrl);
        }

        /// <summary>
        /// A new sign-in replaced a blocked datasource's token: its pivots work again and the
        /// refresh that waited on the sign-in runs.
        /// </summary>
        internal void ReportSessionRestored(string serverUrl)
        {
            Logger.LogInfo($"'{serverUrl}' is signed in again");
            SessionKeepAlive.TryClearBlocked(serverUrl);
            SessionKeepAlive.ClearPendingSignIn(serverUrl);
            foreach (Workbook wb in Application.Workbooks)
            {
                // The new token goes in first, so the refresh below does not send the refused one.
                Helper.ApplyCachedTokensToWorkbook(wb);
                Helper.PivotTableManager.EnablePivotTablesForDatasource(wb, serverUrl);
            }
            Helper.PivotTableManager.RunPendingRefreshAfterSignIn(serverUrl);
            Globals.Ribbons.RefreshConnection.UpdateButtonStates();
        }

        private void ShowScheduledRefreshResult(ScheduledRefreshRecord record)
        {
            ShowMessage(record.Describe(), "CalmeRel scheduled refresh",
                record.IsFailure ? MessageBoxIcon.Error : MessageBoxIcon.Information);
            record.Acknowledged = true;
            ScheduledRefreshStatus.Record(record);
        }

        /// <summary>
        /// Starts the keep-alive timer at the configured interval; zero turns it off.
        /// </summary>
        private void StartKeepAlive()
        {
            SessionKeepAlive.ConfiguredIntervalMinutes = SessionKeepAlive.ResolveIntervalMinutes(
                ConfigurationManager.AppSettings[SessionKeepAlive.IntervalConfigKey]);
            if (!SessionKeepAlive.ScopesSupportRenewal(ConfigurationManager.AppSettings["scopes"]))
                Logger.LogWarning("The configured scopes lack offline_access, so no session can be renewed silently");
            if (SessionKeepAlive.ConfiguredIntervalMinutes == 0)
            {
                Logger.LogInfo("Session keep-alive is off (tokenKeepAliveMinutes=0)");
                return;
            }
            keepAliveTimer = new System.Windows.Forms.Timer();
            keepAliveTimer.Tick += KeepAliveTimer_Tick;
            ScheduleNextKeepAlive();
        }

        // Re-read each beat: a shorter token lifetime seen since then tightens the interval.
        private void ScheduleNextKeepAlive()
        {
            keepAliveTimer.Interval = SessionKeepAlive.EffectiveIntervalMinutes(SessionKeepAlive.ConfiguredIntervalMinutes) * 60000;
            keepAliveTimer.Start();
        }

        private async void KeepAliveTimer_Tick(object sender, EventArgs e)
        {
            // Stopped while the beat runs, so a slow renewal never overlaps the next beat.
            keepAliveTimer.Stop();
            try
            {
                await RunKeepAliveAsync();
            }
            catch (Exception ex)
            {
                Logger.LogException("Session keep-alive beat failed", ex);
            }
            finally
            {
                ScheduleNextKeepAlive();
            }
        }

        /// <summary>
        /// One keep-alive beat: renews every renewable session and runs a refresh held for it,
        /// blocks the lost ones until a sign-in, re-injects tokens that would expire before the
        /// next beat, and prompts.
        /// </summary>
        internal async Task RunKeepAliveAsync()
        {
            var renewable = Helper.GetRenewableDatasources().Where(s => !SessionKeepAlive.IsBlocked(s)).ToList();
            if (SessionKeepAlive.ShouldWarnNothingRenewable(Helper.CachedDatasourceCount, renewable.Count, Helper.InvalidatedDatasourceCount))
                Logger.LogWarning("SessionKeepAlive: sessions are cached, but none of them can be renewed silently");

            var outcome = await SessionKeepAlive.RunOnceAsync(
                renewable, Helper.TryRenewSessionTokenAsync, s => Helper.TryGetSessionToken(s, out _, out _));
            foreach (var serverUrl in outcome.LostDatasources)
                BlockUntilSignedIn(serverUrl);
            foreach (var serverUrl in outcome.RenewedDatasources)
                SessionKeepAlive.ClearPendingSignIn(serverUrl);

            var margin = TimeSpan.FromMinutes(SessionKeepAlive.EffectiveIntervalMinutes(SessionKeepAlive.ConfiguredIntervalMinutes));
            foreach (Workbook wb in Application.Workbooks)
                foreach (var serverUrl in renewable)
                    Helper.ReinjectTokenIfNearingExpiry(wb, serverUrl, margin);
            // A refresh held for a renewed datasource can now run.
            foreach (var serverUrl in outcome.RenewedDatasources)
                Helper.PivotTableManager.RunPendingRefreshAfterSignIn(serverUrl);

            PromptForSignInIfDue();
        }

        /// <summary>
        /// Tells the user about one lost session when they are present and nothing else is asking.
        /// </summary>
        private void PromptForSignInIfDue()
        {
            bool authInProgress = Helper.refreshingConnections || Helper.creatingConnection || Helper.IsAuthenticatingOnOpen;
            bool userIsPresent = DateTime.Now - lastUserActivity < SessionKeepAlive.UnattendedAfter;
            if (!SessionKeepAlive.ShouldPromptForSignIn(ScheduledRefreshManager.IsExcelBusy(Application), authInProgress,
                    signInPromptInFlight, SessionKeepAlive.PendingSignInCount, userIsPresent)
                || !SessionKeepAlive.TryTakeSignIn(out var serverUrl))
                return;
            signInPromptInFlight = true;
            try
            {
                ShowMessage(SessionKeepAlive.BuildSignInRequiredMessage(serverUrl), SessionKeepAlive.SignInRequiredCaption, MessageBoxIcon.Information);
            }
            finally
            {
                signInPromptInFlight = false;
            }
        }
    }
}
