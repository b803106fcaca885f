// Stand-in for the sign-in server (a Keycloak-style OpenID Connect realm) and the CalmeRel XMLA
// engine: one HttpListener on 127.0.0.1 routing to the sign-in endpoints and to Xmla.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeRelServerStandIn
{
    /// <summary>
    /// The server. Start() listens on http://127.0.0.1:Port/ until Stop().
    /// </summary>
    public class StandInServer
    {
        private const string RealmPath = "/realms/calmerel/protocol/openid-connect/";

        private readonly HttpListener listener = new HttpListener();
        private readonly Tokens tokens;
        private volatile bool stopped;

        public ServerOptions Options { get; }

        public StandInServer(ServerOptions options)
        {
            Options = options;
            tokens = new Tokens(options);
            listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "StandInServer" }.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener.Close();
        }

        /// <summary>
        /// The email of a valid access token issued here, or null when it is bad, expired or foreign.
        /// </summary>
        public string ValidateAccessToken(string jwt)
        {
            return (string)tokens.Validate(jwt, "Bearer")?["email"];
        }

        private void Listen()
        {
            while (!stopped)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception) when (stopped)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            try
            {
                if (method == "GET" && path == RealmPath + "auth") Authorize(ctx);
                else if (method == "POST" && path == RealmPath + "token") Token(ctx);
                else if (method == "GET" && path == "/signin-complete") Page(ctx, 200, "Signed in. You can close this window.");
                else if (method == "POST" && path == "/xmla") Xmla.Handle(ctx, this);
                else Page(ctx, 404, "Not found: " + method + " " + path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{method} {path}: {ex}");
                try { Page(ctx, 500, "Server error"); } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method} {path} -> {ctx.Response.StatusCode}");
        }

        // Approves the one user at once: no login page, straight back to the client with a code.
        private void Authorize(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            if (q["client_id"] != Options.ClientId) { Page(ctx, 400, "Client not found."); return; }
            if (q["redirect_uri"] != Options.RedirectUri) { Page(ctx, 400, "Invalid parameter: redirect_uri"); return; }
            if (q["response_type"] != "code") { Page(ctx, 400, "Unsupported response_type."); return; }
            if (string.IsNullOrEmpty(q["code_challenge"]) || q["code_challenge_method"] != "S256")
            {
                Page(ctx, 400, "Missing parameter: code_challenge (S256)");
                return;
            }

            // Of the requested scopes, only offline_access is read; openid, profile or any other
            // scope changes nothing issued here, whereas an OpenID Connect server shapes its
            // tokens by the scopes asked for.
            bool offline = (" " + q["scope"] + " ").Contains(" offline_access ");
            string code = tokens.IssueCode(q["client_id"], q["redirect_uri"], q["code_challenge"], offline);
            string location = q["redirect_uri"] + (q["redirect_uri"].Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
            if (q["state"] != null) location += "&state=" + Uri.EscapeDataString(q["state"]);
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = location;
        }

        private void Token(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);

            if (form["client_id"] != Options.ClientId)
            {
                Json(ctx, 401, Error("invalid_client", "Invalid client or Invalid client credentials"));
                return;
            }

            string refusal;
            bool offline = true;
            switch (form["grant_type"])
            {
                case "authorization_code":
                    refusal = tokens.RedeemCode(form["code"], form["client_id"], form["redirect_uri"], form["code_verifier"], out offline);
                    break;
                case "refresh_token":
                    var claims = tokens.Validate(form["refresh_token"], "Refresh");
                    refusal = claims == null ? "Token is not active"
                        : (string)claims["azp"] != form["client_id"] ? "Token client and authorized client don't match"
                        : null;
                    break;
                default:
                    Json(ctx, 400, Error("unsupported_grant_type", "Unsupported grant_type"));
                    return;
            }

            if (refusal != null) Json(ctx, 400, Error("invalid_grant", refusal));
            else Json(ctx, 200, tokens.IssueTokens(offline));
        }

        private static JObject Error(string error, string description) =>
            new JObject { ["error"] = error, ["error_description"] = description };

        private static void Json(HttpListenerContext ctx, int status, JObject body)
        {
            Write(ctx, status, "application/json", body.ToString(Formatting.None));
        }

        private static void Page(HttpListenerContext ctx, int status, string text)
        {
            Write(ctx, status, "text/html; charset=utf-8",
                "<html><body><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
        }

        private static void Write(HttpListenerContext ctx, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
