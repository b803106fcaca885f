// Stand-in for the sign-in server's realm and client settings (one user, one client).
using System;
using System.IO;

namespace CalmeRelServerStandIn
{
    /// <summary>
    /// Settings of the stand-in server: its port, its one user and client, token lifetimes and the
    /// model file the XMLA part answers from.
    /// </summary>
    public class ServerOptions
    {
        private string redirectUri;
        private string modelPath;

        public int Port { get; set; } = 18080;
        public string User { get; set; } = "alice@example.com";
        public string ClientId { get; set; } = "calmerel-excel";

        /// <summary>
        /// The only redirect URI the client may use; defaults to /signin-complete on this server.
        /// </summary>
        public string RedirectUri
        {
            get => redirectUri ?? $"http://127.0.0.1:{Port}/signin-complete";
            set => redirectUri = value;
        }

        public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The model file; defaults to model.xml beside this assembly.
        /// </summary>
        public string ModelPath
        {
            get => modelPath ?? Path.Combine(Path.GetDirectoryName(typeof(ServerOptions).Assembly.Location), "model.xml");
            set => modelPath = value;
        }
    }
}
