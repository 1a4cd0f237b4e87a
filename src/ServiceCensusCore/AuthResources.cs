/*
 * Keeps one Google OAuth flow per integration ID for the life of the process and builds each flow
 * from the integration's client ID and secret. The three-argument GetFlowData creates the flow on
 * first use, the one-argument overload only looks it up, and ClearFlowData drops it so the next
 * creating call builds it again. Each flow stores tokens in the integration's own GSuiteDataStore
 * folder and uses a fixed user ID per integration.
 */
using System.Collections.Concurrent;
using System.Configuration;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Sample.MVC4;
using GSuiteAPI;

namespace ServiceCensusCore
{
    /// <summary>
    /// The OAuth flow data of each integration, made once and kept while the application runs.
    /// </summary>
    public static class AuthResources
    {
        public static ConcurrentDictionary<int, AppFlowMetadata> GoogleAppFlowMetadataList { get; } = new ConcurrentDictionary<int, AppFlowMetadata>();

        public static AppFlowMetadata GetFlowData(int integrationID)
        {
            // Gives null for an integration with no cached flow, because without client
            // credentials none can be built here.
            return GoogleAppFlowMetadataList.TryGetValue(integrationID, out AppFlowMetadata flowData) ? flowData : null;
        }

        public static AppFlowMetadata GetFlowData(int integrationID, string clientId, string clientSecret)
        {
            // Once an entry exists, the clientId and clientSecret passed here are ignored, so new
            // credentials only take effect after ClearFlowData; under concurrent first calls only
            // one created flow is stored and returned to every caller.
            return GoogleAppFlowMetadataList.GetOrAdd(integrationID, id => new AppFlowMetadata(id, clientId, clientSecret));
        }

        public static void ClearFlowData(int integrationID)
        {
            // Only the cached flow is dropped; the token files stay, so a flow rebuilt for the
            // same ID reads them again.
            GoogleAppFlowMetadataList.TryRemove(integrationID, out AppFlowMetadata unused);
        }
    }
}

namespace Google.Apis.Sample.MVC4
{
    /// <summary>
    /// The offline OAuth flow of one integration; its token is kept in the integration's GSuiteDataStore.
    /// </summary>
    public class AppFlowMetadata : FlowMetadata
    {
        private static readonly string[] Scopes =
        {
            "https://www.googleapis.com/auth/admin.directory.device.chromeos",
            "https://www.googleapis.com/auth/admin.directory.user.readonly",
            "https://www.googleapis.com/auth/admin.directory.orgunit.readonly",
            "https://www.googleapis.com/auth/admin.directory.customer.readonly",
            "https://www.googleapis.com/auth/admin.directory.domain.readonly"
        };

        private readonly int _integrationID;
        private readonly IAuthorizationCodeFlow _flow;

        /// <summary>
        /// The authorize and token URLs are the appSettings GoogleAuthServerUrl and
        /// GoogleTokenServerUrl when set, else Google's.
        /// </summary>
        public AppFlowMetadata(int integrationID, string clientId, string clientSecret)
        {
            _integrationID = integrationID;
            GoogleAuthorizationCodeFlow.Initializer initializer = new ConfiguredInitializer()
            {
                ClientSecrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
                Scopes = Scopes,
                DataStore = new GSuiteDataStore(integrationID)
            };
            _flow = new ServiceCensusCore.GoogleOfflineAuthCodeFlow(initializer);
        }

        private class ConfiguredInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            /// <summary>
            /// The base takes the authorize, token and revoke URLs in that order; the revoke URL is
            /// always Google's.
            /// </summary>
            public ConfiguredInitializer()
                : base(Setting("GoogleAuthServerUrl", GoogleAuthConsts.OidcAuthorizationUrl),
                       Setting("GoogleTokenServerUrl", GoogleAuthConsts.OidcTokenUrl),
                       GoogleAuthConsts.RevokeTokenUrl)
            {
            }
        }

        private static string Setting(string name, string google)
        {
            string value = ConfigurationManager.AppSettings[name];
            // A missing or empty setting falls back, e.g. no GoogleTokenServerUrl gives
            // GoogleAuthConsts.OidcTokenUrl.
            return string.IsNullOrEmpty(value) ? google : value;
        }

        public override IAuthorizationCodeFlow Flow
        {
            get { return _flow; }
        }

        public override string AuthCallback
        {
            // For integration 7 this is "/GSuite/AuthCallback/7"; AuthorizationCodeMvcApp joins it
            // to the request's authority to form the redirect URI.
            get { return "/GSuite/AuthCallback/" + _integrationID; }
        }

        /// <summary>
        /// One user per integration, so that a call without a browser finds the token a browser stored.
        /// </summary>
        public override string GetUserId(Controller controller)
        {
            // For integration 7 this gives "integration7"; tokens are stored under this ID, so
            // changing the format stops the lookup from finding tokens that are already stored.
            return "integration" + _integrationID;
        }
    }
}
