namespace Game.Shell.Backend
{
    // Where crash reports go and how they are signed and labelled.
    public struct CrashSettings
    {
        public string Endpoint { get; }
        public string AuthToken { get; }
        public string AppVersion { get; }
        public string BuildId { get; }

        /// <summary>Name of the request header that carries AuthToken.</summary>
        public string TokenHeader { get; }

        public CrashSettings(string endpoint, string authToken, string appVersion, string buildId, string tokenHeader)
        {
            Endpoint = endpoint;
            AuthToken = authToken;
            AppVersion = appVersion;
            BuildId = buildId;
            TokenHeader = tokenHeader;
        }
    }
}
