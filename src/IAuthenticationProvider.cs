using System.Collections.Generic;
using System.Threading.Tasks;
using LoginToCalmeRel.Models;

namespace LoginToCalmeRel
{
    public interface IAuthenticationProvider
    {
        /// <summary>
        /// Returns the access token, the refresh token and the signed-in user's id from an interactive sign-in.
        /// </summary>
        Task<(string accessToken, string refreshToken, string userId)> PerformAuthenticationFlowAsync(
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
