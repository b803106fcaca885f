using System.Collections.Generic;
using System.Threading.Tasks;
using LoginToCalmeRel.Models;

namespace LoginToCalmeRel
{
    public interface IAuthenticationProvider
    {
        /// <summary>
        /// Returns the token triple from an interactive sign-in; expiresAt is carried as a string.
        /// </summary>
        Task<(string accessToken, string refreshToken, string expiresAt)> PerformAuthenticationFlowAsync(
            string clientId,
            string redirectUrl,
            string[] scopes,
            Dictionary<string, string> additionalParams);

        /// <summary>
        /// Renews an access token from a stored refresh token without user interaction.
        /// </summary>
        Task<TokenRenewalResult> TryRenewAsync(
            string clientId,
            string refreshToken,
            Dictionary<string, string> additionalParams);

        string GetUserId(string accessToken);
    }
}
