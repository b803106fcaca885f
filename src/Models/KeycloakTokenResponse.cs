/*
 * Holds a Keycloak token endpoint reply, mapped by Newtonsoft.Json from its snake_case fields.
 * StatusCode and IsWellFormed are ignored by JSON, so they stay 0 and false unless code sets them.
 * The string fields start empty, so a field absent from the JSON stays empty rather than null.
 */
using Newtonsoft.Json;
using System;

namespace LoginToCalmeRel.Models
{
    public class KeycloakTokenResponse
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; } = string.Empty;
        [JsonProperty("expires_in")] public int ExpiresInSeconds { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; } = string.Empty;
        [JsonProperty("refresh_expires_in")] public int RefreshExpiresInSeconds { get; set; }
        [JsonProperty("error")] public string Error { get; set; } = string.Empty;
        [JsonProperty("error_description")] public string ErrorDescription { get; set; } = string.Empty;

        [JsonIgnore]
        public int StatusCode { get; set; }

        [JsonIgnore]
        public bool IsWellFormed { get; set; }

        /// <summary>
        /// Null and empty both count as no token, so an explicit JSON null is covered too.
        /// </summary>
        public bool HasAccessToken => !string.IsNullOrEmpty(AccessToken);
        public bool HasRefreshToken => !string.IsNullOrEmpty(RefreshToken);

        /// <summary>
        /// Keycloak refused the grant: a well-formed response carrying
        /// error "invalid_grant" and no access token.
        /// </summary>
        [JsonIgnore]
        public bool IsRefusal =>
            IsWellFormed && !HasAccessToken &&
            string.Equals(Error, "invalid_grant", StringComparison.OrdinalIgnoreCase);
    }
}
