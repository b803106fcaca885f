// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms.WebView2). It has no
// browser engine: setting Source "navigates" by plain HTTP GETs, following redirects one by one, and
// the page's text is shown as is in a read-only box.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private const int MaxRedirects = 20;

        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private Uri source;
        private CancellationTokenSource navigation;

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Unlike the real control, which starts a browser process with the given environment and
        /// completes only when it is ready, this stub ignores the environment and returns an
        /// already finished task. It creates CoreWebView2 only on the first call.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        /// <summary>
        /// The page shown. Setting it starts a navigation (superseding one still running); while it
        /// runs, it follows each redirect hop.
        /// </summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Navigate(value);
            }
        }

        private async void Navigate(Uri uri)
        {
            navigation?.Cancel();
            var cancel = navigation = new CancellationTokenSource();
            for (int hop = 0; ; hop++)
            {
                bool success = false;
                var status = CoreWebView2WebErrorStatus.Unknown;
                string text;
                Uri next = null;
                try
                {
                    using (var response = await http.GetAsync(uri, cancel.Token).ConfigureAwait(false))
                    {
                        text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int code = (int)response.StatusCode;
                        if (code >= 300 && code < 400 && response.Headers.Location != null)
                        {
                            // Moving on to the redirect target cancels this page, as a browser does.
                            next = new Uri(uri, response.Headers.Location);
                            status = hop < MaxRedirects ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.RedirectFailed;
                        }
                        else if (code >= 400)
                        {
                            status = CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                        }
                        else
                        {
                            success = true;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    status = Classify(ex);
                    text = ex.Message;
                }

                // This stub raises NavigationCompleted once for every redirect hop: the earlier
                // hops report OperationCanceled, and a hop past MaxRedirects reports
                // RedirectFailed. The real control follows server redirects within one navigation
                // and raises the event once, for the final response.
                Complete(uri, success, status, text);
                if (next == null || status == CoreWebView2WebErrorStatus.RedirectFailed || cancel.IsCancellationRequested) return;
                uri = next;
            }
        }

        // Queued to the control's own thread (not through the synchronization context, which Mono
        // shares among UI threads), with Source set to the page the event is about.
        private void Complete(Uri uri, bool success, CoreWebView2WebErrorStatus status, string text)
        {
            try
            {
                BeginInvoke((Action)(() => Raise(uri, success, status, text)));
            }
            catch (InvalidOperationException)
            {
                // The window has closed.
            }
        }

        private void Raise(Uri uri, bool success, CoreWebView2WebErrorStatus status, string text)
        {
            if (IsDisposed) return;
            source = uri;
            page.Text = uri + Environment.NewLine + Environment.NewLine + text;
            CoreWebView2?.OnNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs(success, status));
        }

        private static CoreWebView2WebErrorStatus Classify(Exception ex)
        {
            // HttpClient's own timeout ends the request as a cancellation.
            if (ex is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostNotFound: case SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                        case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                    }
                }
                if (e is WebException web)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) navigation?.Cancel();
            base.Dispose(disposing);
        }
    }
}
