namespace LoginToCalmeRel.Auth
{
    // Durable home for refresh tokens, one per key.
    internal interface IRefreshTokenStore
    {
        /// <summary>
        /// Implementations may ignore null or empty keys and tokens.
        /// </summary>
        void Save(string key, string refreshToken);
        bool TryLoad(string key, out string refreshToken);
        void Delete(string key);

        // Delete every stored token this store manages.
        void DeleteAll();
    }
}
