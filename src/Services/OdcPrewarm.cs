using System;
using System.IO;
using System.Linq;
using LoginToCalmeRel.Utils;
using Excel = Microsoft.Office.Interop.Excel;

namespace LoginToCalmeRel.Services
{
    /// <summary>
    /// Brings excel.exe up already signed in when it is launched against an ODC connection
    /// file for an CalmeRel datasource, so that the first thing Excel does is query with the
    /// token already in hand instead of showing its credentials dialog.
    ///
    /// The order is what makes it work: sign in first, and only then write the token into the
    /// file.
    ///
    /// The token is then taken back out of the file once Excel has the connection open, and
    /// the open workbooks are told not to save the password.
    ///
    /// Everything here fails open. If the sign-in does not give a token, no token is written
    /// and Excel falls back to its own credentials dialog.
    /// </summary>
    internal class OdcPrewarm
    {
        /// <summary>
        /// This is the backstop's poll interval while waiting for Excel to open the connection;
        /// once the deadline has passed it polls every ScrubDeadlineMs.
        /// </summary>
        private const int ScrubPollMs = 1000;
        private const int ScrubDeadlineMs = 30000;
        /// <summary>
        /// Counts only deadline ticks whose sanitize failed. After this many, the file is left to
        /// the next start.
        /// </summary>
        private const int MaxDeadlineAttempts = 3;

        /// <summary>
        /// A sign-in still running after this long is treated as not given. Excel then opens
        /// without a token.
        /// </summary>
        static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The ODC file we wrote the token into, for as long as it still holds it, and null once
        /// it has been put back.
        /// </summary>
        private string warmedPath;

        /// <summary>
        /// The datasource server URL the token was granted for.
        /// </summary>
        private string warmedServerUrl;

        /// <summary>
        /// The .odc file Excel was launched for, as given on the command line.
        /// </summary>
        private string launchPath;

        /// <summary>
        /// The running Excel instance.
        /// </summary>
        private Excel.Application application;

        /// <summary>
        /// Polls for the connection to be opened from the warmed file, and takes the token back
        /// out once it is or once the deadline has passed.
        /// </summary>
        private System.Windows.Forms.Timer scrubBackstop;

        /// <summary>
        /// When Excel's chance to open the connection with the token is up.
        /// </summary>
        private DateTime scrubDeadline;

        /// <summary>
        /// How many times the token could not be taken out after the deadline.
        /// </summary>
        private int deadlineAttempts;

        /// <summary>
        /// The note naming the ODC file a pre-warm wrote the token into, for as long as the token
        /// is still in it. A later start of the add-in finds it, in case this one was killed before
        /// it could take the token back out.
        /// </summary>
        private string warmNotePath;

        internal OdcPrewarm()
        {
        }

        /// <summary>Starts from a file that is already warm.</summary>
        internal OdcPrewarm(string warmedPath, string warmedServerUrl, Excel.Application application = null)
        {
            // warmNotePath is not set here, so cooling from this state never deletes a warm note.
            this.warmedPath = warmedPath;
            this.warmedServerUrl = warmedServerUrl;
            this.application = application;
        }

        /// <summary>
        /// Runs the pre-warm for the command line Excel was started with.
        /// </summary>
        internal void Run(Helper helper, Excel.Application application)
        {
            this.application = application;
            // The real entry point always uses the default note path and closes Excel on a
            // decline.
            Run(helper, Environment.GetCommandLineArgs(), CloseAfterDecline, SignInTimeout,
                DefaultWarmNotePath, !ClaimFirstRun());
        }

        /// <summary>
        /// Full entry point. May block on the sign-in.
        ///
        /// First takes out a token an earlier session left behind. Does nothing more when the
        /// add-in was reloaded into a running Excel. Otherwise signs in to the CalmeRel server
        /// named by the .odc on the command line, and only then writes the token into the file,
        /// records it in the warm note and starts the backstop that takes it back out.
        ///
        /// When the user declines the sign-in, the file is sanitized and onDecline is called.
        /// Never throws.
        /// </summary>
        internal void Run(Helper helper, string[] args, Action<string> onDecline, TimeSpan signInTimeout,
            string warmNotePath, bool reloaded = false)
        {
            try
            {
                // Leftovers are scrubbed before the reload check, so even a reloaded add-in cleans
                // a file an earlier, killed session left warm.
                ScrubLeftover(warmNotePath);

                // The reloaded flag comes from ClaimFirstRun. It is false only for the first Run
                // in this Excel process.
                if (reloaded)
                {
                    // The add-in was reloaded into a running Excel, so everything the run would
                    // touch belongs to the instance that started first.
                    Logger.LogInfo("ODC pre-warm: skipped, the add-in was reloaded in a running Excel");
                    return;
                }

                string path = FindOdcArgument(args);
                if (path == null)
                {
                    Logger.LogDebug("ODC pre-warm: no .odc on the command line (" + string.Join(" ", args) + ")");
                    return;
                }
                launchPath = path;
                // Excel records the connection's source file by its full path; warm and note it so.
                path = Path.GetFullPath(path);
                Logger.LogInfo("ODC pre-warm: Excel was launched with '" + path + "'");

                string content = ExcelService.ReadOdcContent(path);
                if (!IsCalmeRelOdc(content))
                {
                    Logger.LogInfo("ODC pre-warm: skipped, not an CalmeRel connection file");
                    return;
                }

                string serverUrl = ExtractServerUrl(content);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    Logger.LogWarning("ODC pre-warm: skipped, no Data Source in the connection file");
                    return;
                }

                bool declined;
                string token = SignIn(helper, serverUrl, signInTimeout, out declined);
                // A timeout, a failed sign-in page and an empty token all end here with declined
                // false. Excel then stays open and falls back to its own dialog.
                if (string.IsNullOrEmpty(token))
                {
                    if (declined)
                    {
                        // The token is not in the file yet; sanitize it before Excel reads it,
                        // then close Excel.
                        ExcelService.SanitizeOdcFile(path);
                        // QuitPending is raised before onDecline, so it is already true while the
                        // message box is showing and the quit is being posted.
                        QuitPending = true;
                        onDecline(serverUrl);
                    }
                    return;
                }

                // The fields and the note are only set once the write has succeeded, so a failed
                // write leaves nothing for Cool or the backstop to act on.
                if (!ExcelService.TryTransformOdcFile(path, odc => ExcelService.InjectOdcCredential(odc, token)))
                {
                    Logger.LogWarning("ODC pre-warm: could not write the credential into '" + path + "'");
                    return;
                }

                // warmedServerUrl must be set alongside warmedPath. Every connection scan returns
                // nothing while it is null.
                warmedPath = path;
                warmedServerUrl = serverUrl;
                this.warmNotePath = warmNotePath;
                // The note is written after the token, so a crash between the two steps can leave
                // a token with no note.
                NoteWarmedFile(warmNotePath, path);
                StartScrubBackstop();
                Logger.LogInfo("ODC pre-warm: '" + serverUrl + "' signed in and the connection file is ready for Excel");
            }
            catch (Exception ex)
            {
                Logger.LogException("ODC pre-warm failed; Excel will fall back to its own credentials dialog", ex);
            }
        }

        /// <summary>
        /// True the first time it is called in this Excel process, false every time after.
        ///
        /// The process id is kept in an environment variable, which outlives the add-in being
        /// reloaded into the same Excel.
        /// </summary>
        internal static bool ClaimFirstRun()
        {
            // The value is compared against this process's own id. A marker inherited from a
            // parent process, which has a different id, does not count as a claim.
            string self = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            if (Environment.GetEnvironmentVariable(FirstRunMarker) == self)
            {
                return false;
            }
            // This sets the variable at process scope, so it lasts exactly as long as this Excel
            // process.
            Environment.SetEnvironmentVariable(FirstRunMarker, self);
            return true;
        }

        /// <summary>
        /// The environment variable holding the id of the process that claimed the first run.
        /// </summary>
        private const string FirstRunMarker = "CALMEREL_ODC_PREWARM_PID";

        /// <summary>
        /// True from the moment Excel is being closed after a declined sign-in until the quit has
        /// run or could not be posted.
        /// </summary>
        internal bool QuitPending { get; set; }

        private void CloseAfterDecline(string serverUrl)
        {
            Logger.LogInfo("ODC pre-warm: sign-in declined, closing Excel rather than letting it ask again");
            try
            {
                // Say what is being closed, why, and what the user has to do to try again.
                System.Windows.Forms.MessageBox.Show(
                    BuildDeclinedMessage(serverUrl),
                    "CalmeRel sign-in",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);

                // The quit has to run on the Excel thread.
                QuitAfterStartup(Helper.MainThreadContext);
            }
            catch (Exception ex)
            {
                // If the message box or the post throws, no quit is coming, so the flag is cleared
                // here.
                QuitPending = false;
                Logger.LogException("Could not close Excel after a declined sign-in", ex);
            }
        }

        /// <summary>
        /// Posts Application.Quit to the given context, the thread Excel runs on. Without an Excel
        /// instance or a context, Excel stays open.
        /// </summary>
        internal void QuitAfterStartup(System.Threading.SynchronizationContext context)
        {
            // Without a context the quit cannot reach the Excel thread. Without an application
            // there is nothing to quit.
            if (application == null || context == null)
            {
                QuitPending = false;
                Logger.LogWarning("ODC pre-warm: could not post the quit, Excel stays open");
                return;
            }
            context.Post(_ =>
            {
                try
                {
                    Logger.LogInfo("ODC pre-warm: closing Excel after the declined sign-in");
                    application.Quit();
                }
                catch (Exception ex)
                {
                    Logger.LogException("ODC pre-warm: the posted quit failed, Excel stays open", ex);
                }
                finally
                {
                    // The flag is cleared whether or not Quit succeeded. It only tracks whether a
                    // quit is still outstanding.
                    QuitPending = false;
                }
            }, null);
        }

        /// <summary>
        /// What the user is told once their sign-in has not gone through and Excel is closing
        /// without the connection they asked for. The server is named on a line of its own when
        /// it is known.
        /// </summary>
        internal static string BuildDeclinedMessage(string serverUrl)
        {
            if (string.IsNullOrEmpty(serverUrl))
            {
                return "Your sign-in was not completed, so this CalmeRel connection cannot be opened."
                    + "\n\nExcel was started only to open this connection file, and will now close."
                    + "\n\nTo try again, open the connection file and complete the sign-in.";
            }
            return "Your sign-in to this CalmeRel server was not completed, so its connection"
                + " cannot be opened:\n\n" + serverUrl
                + "\n\nExcel was started only to open this connection file, and will now close."
                + "\n\nTo try again, open the connection file and complete the sign-in.";
        }

        /// <summary>
        /// The ODC file the token is currently written into, or null if there is none.
        /// </summary>
        internal string WarmedPath
        {
            get { return warmedPath; }
        }

        /// <summary>
        /// Hardens the open workbooks and takes the token back out of the warmed file.
        ///
        /// Idempotent and tolerant - nothing happens when no file is warm, and a failure is left
        /// for the next poll or the next start to deal with.
        /// </summary>
        internal void Cool(string reason)
        {
            // The path is copied once so that the log line names the file that was actually
            // sanitized after the field is cleared.
            string path = warmedPath;
            if (path == null)
            {
                return;
            }

            // Workbooks are hardened before the sanitize. Even when the sanitize fails and the
            // poll retries, the token can no longer be saved into a workbook.
            HardenOpenWorkbooks();

            if (!ExcelService.SanitizeOdcFile(path))
            {
                Logger.LogWarning("ODC pre-warm: could not remove the credential from '" + path + "' (" + reason + "); leaving the poll to retry");
                return;
            }

            // The state is only cleared after a successful sanitize. A failure keeps warmedPath so
            // that the next tick retries.
            warmedPath = null;
            warmedServerUrl = null;
            // warmNotePath is null for an instance built with the warm-file constructor. In that
            // case the note is left in place.
            ForgetWarmNote(warmNotePath);
            StopScrubBackstop();
            Logger.LogInfo("ODC pre-warm: credential removed from '" + path + "' (" + reason + ")");
        }

        /// <summary>
        /// True if the workbook has at least one connection that came from the file we warmed.
        /// </summary>
        internal bool IsPrewarmedWorkbook(Excel.Workbook wb)
        {
            // The no-op action makes this a pure count of matching connections.
            return ForEachWarmedConnection(wb, oledb => { }) > 0;
        }

        /// <summary>
        /// Clears the "remember password" flag on a workbook's connections that came from the file
        /// we warmed, so that the token cannot be written into the workbook by a later save.
        /// Returns how many were adjusted.
        /// </summary>
        internal int HardenConnections(Excel.Workbook wb)
        {
            return ForEachWarmedConnection(wb, oledb => { oledb.SavePassword = false; });
        }

        /// <summary>
        /// Applies HardenConnections to every workbook that is open in Excel now.
        /// </summary>
        private void HardenOpenWorkbooks()
        {
            if (application == null)
            {
                return;
            }

            try
            {
                HardenOpenWorkbooks(application.Workbooks);
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not reach the open workbooks after the pre-warm", ex);
            }
        }

        /// <summary>
        /// Applies HardenConnections to every open workbook and returns how many were adjusted.
        /// A workbook can be in the middle of closing, so any that fails is skipped.
        /// </summary>
        internal int HardenOpenWorkbooks(Excel.Workbooks workbooks)
        {
            // No server URL means no token is considered to be out, so nothing is hardened even if
            // a workbook is open.
            if (workbooks == null || warmedServerUrl == null)
            {
                return 0;
            }

            int hardened = 0;
            try
            {
                // The inner try keeps one failing workbook from stopping the rest. The outer try
                // covers the enumeration itself failing.
                foreach (Excel.Workbook wb in workbooks)
                {
                    try
                    {
                        if (HardenConnections(wb) > 0)
                        {
                            hardened++;
                            Logger.LogInfo("ODC pre-warm: cleared SavePassword on '" + wb.Name + "' so the token cannot be saved into it");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Could not harden a workbook after the pre-warm: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not walk the open workbooks after the pre-warm", ex);
            }
            return hardened;
        }

        /// <summary>
        /// True if this OLE DB connection came from the ODC file we warmed. When the connection's
        /// source file cannot be read or is empty, it is taken to match.
        /// </summary>
        private bool LinksToTheWarmedFile(Excel.OLEDBConnection oledb)
        {
            if (warmedPath == null)
            {
                // With no warmed file known, every connection to the warmed datasource counts as a
                // match.
                return true;
            }

            string sourceConnectionFile;
            try
            {
                sourceConnectionFile = oledb.SourceConnectionFile;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not read SourceConnectionFile while matching the warmed file: " + ex.Message);
                // An unreadable source is treated as a match. For hardening, this errs toward
                // clearing SavePassword on too many connections rather than too few.
                return true;
            }

            if (string.IsNullOrEmpty(sourceConnectionFile))
            {
                return true;
            }
            // The paths are compared as strings, ignoring case only. The same file written in
            // another form, such as a relative path or a short name, does not match.
            return string.Equals(sourceConnectionFile, warmedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs action on every OLE DB connection in the workbook that belongs to the warmed
        /// datasource and came from the ODC file we warmed, and returns how many there were. A
        /// single connection that cannot be inspected is skipped rather than abandoning the rest.
        /// </summary>
        private int ForEachWarmedConnection(Excel.Workbook wb, Action<Excel.OLEDBConnection> action)
        {
            if (wb == null || warmedServerUrl == null)
            {
                return 0;
            }

            int found = 0;
            try
            {
                foreach (Excel.WorkbookConnection connection in wb.Connections)
                {
                    try
                    {
                        Excel.OLEDBConnection oledb = connection.OLEDBConnection;
                        if (oledb == null)
                        {
                            continue;
                        }

                        // A connection must both belong to the warmed server and come from the
                        // warmed file. Both checks have to pass.
                        if (!ConnectionStringParser.BelongsToDatasource(oledb.Connection, warmedServerUrl))
                        {
                            continue;
                        }

                        // Matching by server name alone would also take in connections that were
                        // never built from the warmed file.
                        if (!LinksToTheWarmedFile(oledb))
                        {
                            continue;
                        }

                        found++;
                        // The count is raised before the action runs. A connection whose action
                        // throws is still counted, although the exception is logged and the loop
                        // goes on.
                        action(oledb);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Skipped a connection while inspecting the warmed workbook: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not inspect the connections opened from an ODC file", ex);
            }
            return found;
        }

        /// <summary>
        /// Takes back out a token an earlier session left in the file named by the warm note, and
        /// clears the note once the file is clean. Returns 1 if a token was removed, otherwise 0.
        /// Never throws.
        /// </summary>
        internal static int ScrubLeftover(string notePath)
        {
            try
            {
                string path = ReadWarmNote(notePath);
                // ReadWarmNote returns null when the named file no longer exists. In that case the
                // note itself is not deleted.
                if (path == null)
                {
                    return 0;
                }

                bool removed;
                // When the sanitize fails, the note is kept so that the start after this one tries
                // again.
                if (!ExcelService.SanitizeOdcFile(path, out removed))
                {
                    Logger.LogWarning("ODC pre-warm: a credential from an earlier session is still in '" + path + "'");
                    return 0;
                }

                // The note is cleared once the file is confirmed clean, whether or not this call
                // was the one that removed the token.
                ForgetWarmNote(notePath);
                if (!removed)
                {
                    Logger.LogDebug("ODC pre-warm: nothing left to clean in '" + path + "'");
                    return 0;
                }

                Logger.LogWarning("ODC pre-warm: removed a credential left in '" + path + "' by an earlier session");
                return 1;
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not check for a credential left by an earlier session", ex);
                return 0;
            }
        }

        /// <summary>
        /// Where the warm note is kept unless another path is given.
        /// </summary>
        internal static string DefaultWarmNotePath
        {
            get
            {
                // This resolves to a folder under the user's Documents folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ExcelPluginSSO", "odc-prewarm.path");
            }
        }

        /// <summary>
        /// The first argument after the program name that names an .odc file and is not a
        /// switch, or null.
        /// </summary>
        internal static string FindOdcArgument(string[] args)
        {
            if (args == null)
            {
                return null;
            }
            // Skip(1) drops the program name. a[0] cannot throw here, because a trimmed string
            // that ends in ".odc" is at least four characters long.
            return args.Skip(1)
                .Select(a => (a ?? string.Empty).Trim())
                .FirstOrDefault(a => a.EndsWith(".odc", StringComparison.OrdinalIgnoreCase) && a[0] != '/' && a[0] != '-');
        }

        /// <summary>
        /// True if the file is an CalmeRel ODC connection: its connection string is recognised as
        /// CalmeRel, or it passes the password as a JWT.
        /// </summary>
        internal static bool IsCalmeRelOdc(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }
            string connectionString = ExcelService.ReadOdcConnectionString(content);
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }
            // The JWT test is a case-insensitive substring search anywhere in the connection
            // string. It is not a parsed key.
            return ConnectionStringParser.IsCalmeRelConnection(connectionString)
                || connectionString.IndexOf("passwordAsJwt=true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Server URL of the CalmeRel datasource the connection file points at, or null.
        /// </summary>
        internal static string ExtractServerUrl(string content)
        {
            // A null or empty connection string still reaches GetDataSource, and an empty data
            // source yields null here.
            string dataSource = ConnectionStringParser.GetDataSource(ExcelService.ReadOdcConnectionString(content));
            if (string.IsNullOrEmpty(dataSource))
            {
                return null;
            }
            return new UrlParser().GetServerUrl(dataSource);
        }

        /// <summary>
        /// Starts polling for the connection to be opened from the warmed file, with a deadline
        /// after which the token is taken back out regardless.
        /// </summary>
        private void StartScrubBackstop()
        {
            // Any earlier timer is stopped first, so two backstops never poll the same file at
            // once.
            StopScrubBackstop();
            // The deadline is 30 seconds of wall-clock UTC time from when the token was written.
            scrubDeadline = DateTime.UtcNow.AddMilliseconds(ScrubDeadlineMs);
            scrubBackstop = new System.Windows.Forms.Timer { Interval = ScrubPollMs };
            // The lambda reads the scrubDeadline field on each tick rather than capturing a value.
            // A restart of the backstop therefore moves the deadline for the running timer too.
            scrubBackstop.Tick += (s, e) => PollForTheOpenedConnection(DateTime.UtcNow, scrubDeadline);
            scrubBackstop.Start();
        }

        /// <summary>
        /// One tick of the backstop. Cools the file as soon as an open workbook has a connection
        /// from it. Once the deadline has passed, cools on every slower tick and gives up after
        /// MaxDeadlineAttempts, leaving the warm note for the next start.
        /// </summary>
        internal void PollForTheOpenedConnection(DateTime now, DateTime deadline)
        {
            // An opened connection is checked before the deadline, so cooling happens on the first
            // tick that sees it, even after the deadline.
            if (AnyOpenWorkbookUsesTheWarmedDatasource())
            {
                Cool("connection opened");
                return;
            }

            if (now < deadline)
            {
                return;
            }

            if (scrubBackstop != null)
            {
                // After the deadline the timer slows from once a second to once every 30 seconds.
                // With MaxDeadlineAttempts at 3, the retries take about 90 seconds after the first
                // 30 before giving up.
                scrubBackstop.Interval = ScrubDeadlineMs;
            }

            Cool("deadline");
            // Cool sets warmedPath to null only when the sanitize succeeded. So only failed
            // deadline attempts are counted here.
            if (warmedPath != null)
            {
                deadlineAttempts++;
                if (deadlineAttempts >= MaxDeadlineAttempts)
                {
                    Logger.LogWarning("ODC pre-warm: giving up on '" + warmedPath + "'; the note will be picked up next start");
                    // Giving up clears the in-memory state but deliberately leaves the warm note
                    // alone. The next start's ScrubLeftover will find the file through it and try
                    // again.
                    warmedPath = null;
                    warmedServerUrl = null;
                    StopScrubBackstop();
                }
            }
        }

        private bool AnyOpenWorkbookUsesTheWarmedDatasource()
        {
            if (application == null)
            {
                return false;
            }

            try
            {
                return AnyWorkbookUsesTheWarmedDatasource(application.Workbooks);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not reach the open workbooks while waiting for the connection: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True if any of the workbooks has a connection that came from the file we warmed.
        /// </summary>
        internal bool AnyWorkbookUsesTheWarmedDatasource(Excel.Workbooks workbooks)
        {
            if (workbooks == null || warmedServerUrl == null)
            {
                return false;
            }

            try
            {
                foreach (Excel.Workbook wb in workbooks)
                {
                    try
                    {
                        if (IsPrewarmedWorkbook(wb))
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug("Could not inspect a workbook while waiting for the connection: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not walk the open workbooks while waiting for the connection: " + ex.Message);
            }
            return false;
        }

        private void StopScrubBackstop()
        {
            if (scrubBackstop == null)
            {
                return;
            }
            // The timer is disposed and the field set to null, so StartScrubBackstop and later
            // ticks see no timer.
            scrubBackstop.Stop();
            scrubBackstop.Dispose();
            scrubBackstop = null;
        }

        /// <summary>
        /// Gets the bearer token for an CalmeRel server, showing the login window if needed and
        /// waiting up to timeout for the sign-in to finish. declined is set when the user
        /// cancelled the sign-in rather than it failing.
        /// </summary>
        internal static string SignIn(Helper helper, string serverUrl, TimeSpan timeout, out bool declined)
        {
            declined = false;
            // The load-failure flag is cleared first. Otherwise a failure left over from an
            // earlier sign-in would make this cancellation look like a page that did not load.
            Helper.ClearAuthPageFailure();

            // The sign-in runs as its own task so that the wait here can time out.
            var task = System.Threading.Tasks.Task.Run(() => helper.AcquireDatasourceTokenAsync(serverUrl));
            try
            {
                // On timeout the sign-in task is not cancelled. It may still finish later, but its
                // token is never written.
                if (!task.Wait(timeout))
                {
                    Logger.LogWarning("ODC pre-warm: sign-in for '" + serverUrl + "' did not finish in " + timeout.TotalMinutes.ToString("0") + " minutes");
                    return null;
                }
                // Result can itself be null or empty. Run treats that as no token, and declined
                // stays false.
                return task.Result;
            }
            catch (AggregateException aggregate) when (aggregate.InnerException is System.Threading.Tasks.TaskCanceledException)
            {
                if (Helper.AuthPageFailedToLoad)
                {
                    // Not the user: the sign-in page did not load.
                    Logger.LogWarning("ODC pre-warm: the sign-in page did not load for '" + serverUrl + "'");
                    return null;
                }

                Logger.LogInfo("ODC pre-warm: sign-in cancelled for '" + serverUrl + "'");
                declined = true;
                return null;
            }
            catch (AggregateException aggregate)
            {
                // The inner exception is logged when there is one, since the AggregateException
                // only wraps it.
                Logger.LogException("ODC pre-warm: sign-in failed for '" + serverUrl + "'", aggregate.InnerException ?? aggregate);
                return null;
            }
        }

        /// <summary>
        /// Records which ODC file was warmed, so that a later start can take the token back out if
        /// this one never does. Never throws: the note is a backstop, and a failure to write it
        /// must not stop the pre-warm itself.
        /// </summary>
        static void NoteWarmedFile(string notePath, string odcPath)
        {
            try
            {
                if (string.IsNullOrEmpty(notePath))
                {
                    return;
                }
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(notePath));
                // The note is overwritten on every write, so it names at most one warmed file.
                File.WriteAllText(notePath, odcPath);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not record the warmed file: " + ex.Message);
            }
        }

        /// <summary>
        /// The ODC file named in the warm note, or null.
        /// </summary>
        static string ReadWarmNote(string notePath)
        {
            if (string.IsNullOrEmpty(notePath) || !File.Exists(notePath))
            {
                return null;
            }

            // The note holds a single path. Surrounding whitespace, such as a trailing newline, is
            // trimmed away.
            string path = File.ReadAllText(notePath).Trim();
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path;
        }

        internal static void ForgetWarmNote(string notePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(notePath) && File.Exists(notePath))
                {
                    File.Delete(notePath);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Could not clear the warmed-file note: " + ex.Message);
            }
        }
    }
}
