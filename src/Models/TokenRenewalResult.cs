/*
 * Outcome of a token refresh attempt, judged successful only by having a non-empty access token.
 */
namespace LoginToCalmeRel.Models
{
    public class TokenRenewalResult
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }

        public int ExpiresInSeconds { get; set; }

        // The auth provider explicitly rejected the refresh token.
        public bool Rejected { get; set; }

        public bool Succeeded => !string.IsNullOrEmpty(AccessToken);

        /// <summary>
        /// Refused and NotAttempted both fail Succeeded; only Rejected tells an explicit refusal
        /// from no attempt at all.
        /// </summary>
        public static TokenRenewalResult Refused() => new TokenRenewalResult { Rejected = true };

        public static TokenRenewalResult NotAttempted() => new TokenRenewalResult();

        /// <summary>
        /// Leaves ExpiresInSeconds at zero.
        /// </summary>
        public static TokenRenewalResult Renewed(string accessToken, string refreshToken, string userId)
        {
            return new TokenRenewalResult
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                UserId = userId
            };
        }
    }
}
