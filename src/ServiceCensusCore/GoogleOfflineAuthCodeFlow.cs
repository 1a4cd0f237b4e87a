using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Http;
using Google.Apis.Json;
using System;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Services;
using Google.Apis.Auth;
using Google.Apis.Logging;
using Google.Apis.Util;
using System.Linq;

namespace ServiceCensusCore
{
    // Added this code since Google used the deprecated GoogleAuthorizationCodeFlow
    // It does not seem possible to configure a GoogleAuthorizationCodeFlow to use GoogleAuthorizationCodeRequestUrl
    public class GoogleOfflineAuthCodeFlow : GoogleAuthorizationCodeFlow
    {
        public GoogleOfflineAuthCodeFlow(GoogleAuthorizationCodeFlow.Initializer initializer) : base(initializer) { }

        // When offline access is requested, Google's authorization server supports the use of 
        //      refresh tokens. 
        // Set the access_type URL parameter to offline when creating the URL to redirect the 
        //      user to Google's authorization server. Example: access_type=offline.
        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
        {
            var request = new GoogleAuthorizationCodeRequestUrl(new Uri(AuthorizationServerUrl))
            {
                ClientId = ClientSecrets.ClientId,
                Scope = string.Join(" ", Scopes),
                RedirectUri = redirectUri,
                AccessType = "offline", // We need this to be able to refresh the token
                Prompt = "consent",  // ensures refresh token is returned
            };

            return request;
        }
    }
}
