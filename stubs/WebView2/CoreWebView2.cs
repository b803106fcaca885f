// Stand-in for the WebView2 core types (Microsoft.Web.WebView2.Core) the sign-in window uses. There
// is no browser runtime behind them: the WinForms control does the navigating and raises the event
// through CoreWebView2.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The browser environment. Holds nothing: the stand-in keeps no profile or cache.
    /// </summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// The browser behind a WebView2 control; raises NavigationCompleted for it.
    /// </summary>
    public class CoreWebView2
    {
        internal CoreWebView2()
        {
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            NavigationCompleted?.Invoke(this, e);
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    /// <summary>
    /// Why a navigation failed; the names are what the caller passes on as text.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        ErrorHttpInvalidServerResponse,
        ConnectionAborted,
        ConnectionReset,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled,
        RedirectFailed
    }
}
