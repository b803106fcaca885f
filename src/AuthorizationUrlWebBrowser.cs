/*
 * Shows a fixed-size, topmost dialog hosting a WebView2 browser that loads an authorization URL
 * and hands the "code" query value of the redirect back through a TaskCompletionSource shared via
 * Helper. After the form is first shown, InitializeAsync creates a WebView2 environment and starts
 * navigation. Each completed navigation then goes to WebView_NavigationCompleted, which either
 * records a page-load failure and closes, or, once the redirect URL is reached, completes the task
 * with the code and closes. A close that is not cancelled settles any still-pending task with the
 * recorded failure or with cancellation. During workbook-open authentication, it can first close
 * the active workbook after the user confirms.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using LoginToCalmeRel.Utils;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LoginToCalmeRel
{
    public class AuthorizationUrlWebBrowser : Form
    {
        private readonly WebView2 webView = new WebView2();
        /// <summary>
        /// Taken from Helper at construction, so whoever awaits Helper's source receives this
        /// form's result; it may be null, which is why every use is guarded.
        /// </summary>
        private readonly TaskCompletionSource<string> completionSource;
        private readonly string redirectUrl = "";
        private readonly string authorizationUrl = "";
        /// <summary>
        /// Set only by a failed page load; Handle_FormClosing turns it into the task's exception
        /// instead of a plain cancellation.
        /// </summary>
        private Exception navigationFailure;

        public AuthorizationUrlWebBrowser(string redirectUrl, string authorizationUrl)
        {
            this.redirectUrl = redirectUrl;
            this.authorizationUrl = authorizationUrl;
            this.completionSource = Helper.authorizationCodeCompletionSource;
            
            this.Text = "Web Browser";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            // Location is honoured only with a Manual start position, placing the window at the
            // screen's top-left corner.
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new System.Drawing.Size(1200, 900);
            this.Location = new System.Drawing.Point(0, 0);
            this.FormClosing += new FormClosingEventHandler(Handle_FormClosing);

            this.webView.Dock = DockStyle.Fill;
            this.Controls.Add(this.webView);

            // Use async/await pattern for form shown event
            this.Shown += async (object sender, EventArgs e) =>
            {
                // Running initialization after Shown lets error message boxes appear over a
                // visible window; InitializeAsync catches everything, so nothing escapes this
                // async void handler.
                await InitializeAsync();
            };
        }

        private void Handle_FormClosing(object sender, FormClosingEventArgs e)
        {
            // If the user closes the form before authentication completes while the
            // workbook is being opened, warn and then close the current document.
            if (!Helper.passedAuthentication && !Helper.creatingConnection && Helper.IsAuthenticatingOnOpen)
            {
                // Warn before closing the current document
                DialogResult result = MessageBox.Show(
                    "Closing this window without completing the authentication process " +
                    "will close the current document to protect sensitive information. " +
                    "Are you sure you want to proceed?",
                    "Confirmation",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                // Returning here keeps the form open and leaves the task pending and the flags
                // unchanged.
                if (result == DialogResult.No)
                {
                    // Prevent closing the form if user selects "No"
                    e.Cancel = true;
                    return;
                }

                // Close the current workbook as requested by the user
                try
                {
                    Action closeWorkbook = () =>
                    {
                        var app = Globals.ThisAddIn.Application;
                        if (app?.ActiveWorkbook != null)
                        {
                            // The first argument false closes without saving, discarding unsaved
                            // changes.
                            app.ActiveWorkbook.Close(false, Type.Missing, Type.Missing);
                        }
                    };
                    
                    if (Helper.MainThreadContext != null)
                    {
                        // Send runs the close synchronously on the captured context and blocks
                        // until it finishes; without a context it runs on the current thread.
                        Helper.MainThreadContext.Send(_ => closeWorkbook(), null);
                    }
                    else
                    {
                        closeWorkbook();
                    }
                }
                catch (Exception closeEx)
                {
                    Logger.LogException("Error closing workbook after cancelled authentication", closeEx);
                    MessageBox.Show("Error closing workbook: " + closeEx.Message);
                }
            }

            if (Helper.refreshingConnections)
            {
                Helper.refreshingConnections = false;
            }
            
            // Make sure to resume the thread if we're closing early
            if (this.completionSource != null)
            {
                try
                {
                    // TrySet* won't overwrite an existing result
                    if (navigationFailure != null)
                        completionSource.TrySetException(navigationFailure);
                    else
                        completionSource.TrySetCanceled();
                }
                catch { }
            }

            // Reset on every close that goes ahead, including a successful one, so the flag does
            // not outlive this form.
            Helper.passedAuthentication = false;
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Set up the user data folder for WebView2
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LoginToCalmeRel",
                    "WebView2");
                
                // Ensure directory exists
                Directory.CreateDirectory(userDataFolder);
                
                // Create environment
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                
                // Check if form was disposed during async operation
                if (IsDisposed)
                    return;
                    
                // Initialize WebView2 with timeout protection
                var initializationTask = webView.EnsureCoreWebView2Async(env);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
                
                // WhenAny only reports which task finished first; on timeout the initialization is
                // not cancelled and keeps running.
                var completedTask = await Task.WhenAny(initializationTask, timeoutTask);
                if (completedTask != initializationTask)
                {
                    throw new TimeoutException("WebView2 initialization timed out after 30 seconds.");
                }
                
                // Awaiting the finished task rethrows its exception, which WhenAny alone would
                // not.
                await initializationTask;
                
                // Check again if form was disposed during async operation
                if (IsDisposed)
                    return;
                    
                // Add navigation handlers
                if (webView.CoreWebView2 == null)
                {
                    throw new Exception("WebView2 CoreWebView2 is null after initialization");
                }
                
                // Subscribing before Source is set ensures the first navigation's completion is
                // seen.
                webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
                webView.Source = new Uri(authorizationUrl);
            }
            catch (Exception ex)
            {
                Logger.LogException("Error initializing authentication browser", ex);

                Helper.NoteAuthPageFailedToLoad();

                // The form is not closed here, so it stays open on a blank page; a later close
                // finds the task already settled, and TrySetCanceled there does nothing.
                completionSource?.TrySetCanceled();

                if (!IsDisposed)
                {
                    MessageBox.Show($"Failed to load the authentication page: {ex.Message}",
                                  "Authentication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Excluding the redirect URL means a failed load of the redirect target still reaches
            // the code extraction below, and OperationCanceled, reported when a navigation is
            // superseded, is not treated as a failure.
            if (webView.Source.AbsoluteUri.StartsWith(redirectUrl) == false && 
                e.IsSuccess == false && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // The authentication page itself failed to load. Report it as an
                // authentication failure instead of sitting on a blank page.
                string webErrorStatus = e.WebErrorStatus.ToString();
                Logger.LogWarning("Authentication page failed to load (" + webErrorStatus + "): " + authorizationUrl);
                // The message comes from the status name and the page's host; it reaches the
                // awaiting code when Handle_FormClosing sets it as the task's exception.
                navigationFailure = new Exception(AuthNavigationErrors.Describe(webErrorStatus, Helper.TryGetHost(authorizationUrl)));
                try
                {
                    Close();
                }
                catch { }
                return;
            }
            
            if (webView.Source.AbsoluteUri.StartsWith(redirectUrl))
            {
                // The query is split while still encoded, so an escaped '&', '=' or '+' inside a
                // value stays in it; ParseQueryString decodes each key and value.
                string query = webView.Source.Query;

                // Extract the authorization code from the redirect's query
                Dictionary<string, string> queryParams = ParseQueryString(query);

                if (queryParams.ContainsKey("code"))
                {
                    string authorizationCode = queryParams["code"];
                    
                    // Set before Close so Handle_FormClosing skips the close-the-workbook warning;
                    // that handler resets it to false at its end.
                    Helper.passedAuthentication = true;
                    completionSource?.TrySetResult(authorizationCode);
                    
                    try
                    {
                        Close();
                    }
                    catch { }
                }
                else
                {
                    // With no code present, the form stays open and the task remains pending.
                    MessageBox.Show("Authorization code not found in the redirect URI.");
                }
            }
        }

        /// <summary>
        /// Example: "?code=a%2Bb&amp;x&amp;k=1=2" yields only code = "a+b", because "x" has no '='
        /// and "k=1=2" splits into three parts; an unescaped '+' decodes to a space, so "a+b" would
        /// give "a b".
        /// </summary>
        private Dictionary<string, string> ParseQueryString(string queryString)
        {
            var queryParams = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(queryString))
            {
                string[] keyValuePairs = queryString.TrimStart('?').Split('&');
                foreach (string keyValuePair in keyValuePairs)
                {
                    string[] pair = keyValuePair.Split('=');
                    // Pairs without exactly one '=' are dropped. A key that appears twice keeps its
                    // last value.
                    if (pair.Length == 2)
                    {
                        string key = WebUtility.UrlDecode(pair[0]);
                        string value = WebUtility.UrlDecode(pair[1]);
                        queryParams[key] = value;
                    }
                }
            }

            return queryParams;
        }
    }
}
