// Stand-in for the sign-in server's token service: single-use authorization codes with a PKCE
// (S256) check, and HS256-signed JWT access and refresh tokens.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeRelServerStandIn
{
    /// <summary>
    /// Issues and checks codes and tokens for the server's one user. The signing secret is made
    /// per instance, so tokens from another server (or an earlier run) are foreign.
    /// </summary>
    internal sealed class Tokens
    {
        private sealed class PendingCode
        {
            public string ClientId;
            public string RedirectUri;
            public string Challenge;
            public bool Offline;
            public DateTime ExpiresUtc;
        }

        private readonly ServerOptions options;
        private readonly byte[] secret = RandomBytes(32);
        private readonly ConcurrentDictionary<string, PendingCode> codes = new ConcurrentDictionary<string, PendingCode>();

        public Tokens(ServerOptions options)
        {
            this.options = options;
        }

        public string IssueCode(string clientId, string redirectUri, string challenge, bool offline)
        {
            // Plain base64, padding and all, as some servers issue codes; the redirect escapes it.
            string code = Convert.ToBase64String(RandomBytes(32));
            codes[code] = new PendingCode
            {
                ClientId = clientId,
                RedirectUri = redirectUri,
                Challenge = challenge,
                Offline = offline,
                ExpiresUtc = DateTime.UtcNow + options.CodeLifetime
            };
            return code;
        }

        /// <summary>
        /// Redeems a code (once: it is removed whatever the outcome). Returns why it is refused, or
        /// null when the grant is good. offline tells whether the sign-in asked for offline_access.
        /// </summary>
        public string RedeemCode(string code, string clientId, string redirectUri, string verifier, out bool offline)
        {
            offline = false;
            if (string.IsNullOrEmpty(code) || !codes.TryRemove(code, out var pending)) return "Code not valid";
            offline = pending.Offline;
            if (pending.ExpiresUtc < DateTime.UtcNow) return "Code expired";
            if (pending.ClientId != clientId) return "Code was issued to another client";
            if (pending.RedirectUri != redirectUri) return "Incorrect redirect_uri";
            if (string.IsNullOrEmpty(verifier) || Challenge(verifier) != pending.Challenge) return "PKCE verification failed";
            return null;
        }

        /// <summary>
        /// The token endpoint's answer: a new access token, and a new refresh token only for a
        /// sign-in that asked for offline_access.
        /// </summary>
        public JObject IssueTokens(bool offline)
        {
            var answer = new JObject
            {
                ["access_token"] = Sign("Bearer", options.AccessTokenLifetime),
                ["expires_in"] = (int)options.AccessTokenLifetime.TotalSeconds,
                ["token_type"] = "Bearer"
            };
            if (offline)
            {
                answer["refresh_token"] = Sign("Refresh", options.RefreshTokenLifetime);
                answer["refresh_expires_in"] = (int)options.RefreshTokenLifetime.TotalSeconds;
            }
            return answer;
        }

        /// <summary>
        /// The claims of a token of the given type ("Bearer" or "Refresh") signed here and not yet
        /// expired; null otherwise.
        /// </summary>
        public JObject Validate(string jwt, string type)
        {
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length != 3 || parts[2] != Base64Url(Hmac(parts[0] + "." + parts[1]))) return null;
            try
            {
                var claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                if ((string)claims["typ"] != type) return null;
                if ((long)claims["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
                return claims;
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException || ex is ArgumentException)
            {
                return null;
            }
        }

        private static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        private string Sign(string type, TimeSpan lifetime)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new JObject { ["alg"] = "HS256", ["typ"] = "JWT" };
            var payload = new JObject
            {
                ["exp"] = now + (long)lifetime.TotalSeconds,
                ["iat"] = now,
                ["jti"] = Guid.NewGuid().ToString(),
                ["iss"] = $"http://127.0.0.1:{options.Port}/realms/calmerel",
                ["sub"] = UserGuid(options.User),
                ["typ"] = type,
                ["azp"] = options.ClientId,
                ["email"] = options.User
            };
            string signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "." +
                Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));
            return signingInput + "." + Base64Url(Hmac(signingInput));
        }

        // A stable id per user, as the real server gives each user a GUID.
        private static string UserGuid(string user)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(user))).ToString();
        }

        private byte[] Hmac(string text)
        {
            using (var hmac = new HMACSHA256(secret))
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(text));
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] FromBase64Url(string text)
        {
            string b64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4));
        }
    }
}
