/*
 * Fixed names for request headers, authentication items and OAuth client fields; NWcfUtils reads
 * Authorization and Bearer from here.
 */
namespace ZENMETRA.Platform.Services.Client.Constants
{
    public static class StringConstants
    {
        public const string Authorization = "Authorization";
        public const string CorrelationId = "CorrelationId";
        public const string Lang = "Lang";
        public const string IdentityInfo = "IdentityInfo";
        public const string AuthenticationResult = "AuthenticationResult";
        public const string AuthenticationSecurityInfo = "AuthenticationSecurityInfo";
        public const string Bearer = "Bearer";
        /// <summary>
        /// Format string for an Authorization value: formatting it with abc yields "Bearer abc".
        /// </summary>
        public const string BearerFormat = Bearer + " {0}";
        public const string client_id = "client_id";
        public const string client_secret = "client_secret";
    }
}
