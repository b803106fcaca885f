using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoginToCalmeRel.Models;
using Newtonsoft.Json;

namespace LoginToCalmeRel
{
    /// <summary>
    /// Signs in against a Keycloak-style OpenID Connect server: the authorization code flow with
    /// PKCE in the sign-in window, and silent renewal with the refresh token. Stores nothing;
    /// Helper caches what it returns.
    /// </summary>
    public class KeycloakAuthenticationProvider : IAuthenticationProvider
    {
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// additionalParams carries authUrl, tokenUrl and codeChallengeMethod. Throws
        /// TaskCanceledException when the user closes the window, the window's exception when the
        /// sign-in page fails to load, and an exception with the server's reason when the code is
        /// not exchanged.
        /// </summary>
        public async Task<(string accessToken, string refreshToken, string userId)> PerformAuthenticationFlowAsync(
            string clientId,
            string redirectUrl,
            string[] scopes,
            Dictionary<string, string> additionalParams)
        {
            additionalParams.TryGetValue("authUrl", out var authUrl);
            additionalParams.TryGetValue("tokenUrl", out var tokenUrl);
            if (!additionalParams.TryGetValue("codeChallengeMethod", out var codeChallengeMethod) || string.IsNullOrEmpty(codeChallengeMethod))
                codeChallengeMethod = "S256";

            string codeVerifier = Helper.GenerateCodeVerifier();
            var query = new Dictionary<string, string>
            {
                { "client_id", clientId },
                { "redirect_uri", redirectUrl },
                { "response_type", "code" },
                { "scope", string.Join(" ", scopes ?? new string[0]) },
                // Another random value serves as state; the window hands back only the code.
                { "state", Helper.GenerateCodeVerifier() },
                { "code_challenge", Helper.GenerateCodeChallenge(codeVerifier) },
                { "code_challenge_method", codeChallengeMethod }
            };
            string authorizationUrl = authUrl + (authUrl.Contains("?") ? "&" : "?") +
                string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? "")));

            // A completion source completes only once, so each sign-in gets its own, set before the
            // window is made because the window takes it in its constructor.
            var completionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Helper.authorizationCodeCompletionSource = completionSource;
            // Every sign-in starts unauthenticated: Helper raises the flag after the window has
            // already closed, so it would otherwise stay up from an earlier sign-in.
            Helper.passedAuthentication = false;

            Logger.LogInfo("Opening the sign-in window for " + Helper.TryGetHost(authUrl));
            ShowSignInWindow(redirectUrl, authorizationUrl, completionSource);
            // Nothing after this needs a UI thread: the window's thread is ending, and the add-in's
            // may be blocked waiting for this sign-in.
            string code = await completionSource.Task.ConfigureAwait(false);
            Logger.LogDebug("Authorization code received; exchanging it for tokens");

            var token = await RequestTokenAsync(tokenUrl, new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", redirectUrl },
                { "client_id", clientId },
                { "code_verifier", codeVerifier }
            }).ConfigureAwait(false);
            if (!token.HasAccessToken)
            {
                string reason = !string.IsNullOrEmpty(token.ErrorDescription) ? token.ErrorDescription
                    : !string.IsNullOrEmpty(token.Error) ? token.Error
                    : "HTTP " + token.StatusCode;
                Logger.LogError("Token request failed: " + reason);
                throw new Exception("The sign-in server did not issue a token: " + reason);
            }
            return (token.AccessToken, token.RefreshToken, GetUserId(token.AccessToken));
        }

        /// <summary>
        /// Refused when the server answers invalid_grant (the refresh token is no longer good);
        /// NotAttempted without a token URL or refresh token, or when the answer carries no token.
        /// A network failure throws and is not a refusal.
        /// </summary>
        public async Task<TokenRenewalResult> TryRenewAsync(
            string clientId,
            string refreshToken,
            Dictionary<string, string> additionalParams)
        {
            if (additionalParams == null || !additionalParams.TryGetValue("tokenUrl", out var tokenUrl) ||
                string.IsNullOrEmpty(tokenUrl) || string.IsNullOrEmpty(refreshToken))
            {
                Logger.LogDebug("Token renewal not attempted: no token URL or refresh token");
                return TokenRenewalResult.NotAttempted();
            }

            var token = await RequestTokenAsync(tokenUrl, new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "client_id", clientId }
            }).ConfigureAwait(false);
            if (token.IsRefusal)
            {
                Logger.LogInfo("The sign-in server refused the refresh token: " + token.ErrorDescription);
                return TokenRenewalResult.Refused();
            }
            if (!token.HasAccessToken)
            {
                Logger.LogWarning($"Token renewal failed (HTTP {token.StatusCode}): {token.Error} {token.ErrorDescription}");
                return TokenRenewalResult.NotAttempted();
            }

            var result = TokenRenewalResult.Renewed(token.AccessToken, token.RefreshToken, GetUserId(token.AccessToken));
            result.ExpiresInSeconds = token.ExpiresInSeconds;
            return result;
        }

        /// <summary>
        /// The user id is the access token's email claim.
        /// </summary>
        public string GetUserId(string accessToken)
        {
            return new Helper().GetUserId(accessToken);
        }

        // The window gets its own STA thread and message loop, so it works whether the add-in's UI
        // thread awaits the sign-in or is blocked waiting for it.
        private static void ShowSignInWindow(string redirectUrl, string authorizationUrl, TaskCompletionSource<string> completionSource)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    using (var window = new AuthorizationUrlWebBrowser(redirectUrl, authorizationUrl))
                    {
                        Application.Run(window);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("The sign-in window failed", ex);
                    completionSource.TrySetException(ex);
                }
                // However the window ended, the sign-in does not wait on it any longer.
                completionSource.TrySetCanceled();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "Sign-in window";
            thread.Start();
        }

        private static async Task<KeycloakTokenResponse> RequestTokenAsync(string tokenUrl, Dictionary<string, string> form)
        {
            using (var response = await httpClient.PostAsync(tokenUrl, new FormUrlEncodedContent(form)).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                KeycloakTokenResponse token = null;
                try
                {
                    token = JsonConvert.DeserializeObject<KeycloakTokenResponse>(body);
                }
                catch (JsonException)
                {
                    Logger.LogWarning($"The token endpoint answered HTTP {(int)response.StatusCode} with a body that is not JSON");
                }
                var result = token ?? new KeycloakTokenResponse();
                result.StatusCode = (int)response.StatusCode;
                result.IsWellFormed = token != null;
                return result;
            }
        }
    }
}
