/*
 * Authenticates each Google import rule through the MVC OAuth flow and caches one DirectoryService
 * per integration ID, so later Directory calls can find it by rule ID or by an asset record's
 * IntegrationSource field. Get returns null for an integration until OpenSession has succeeded for
 * it, so callers run OpenSession or OpenSessionIfNeeded first. Failures are logged and reported
 * through a StandardResponse whose Redirect holds either the not-enabled page or Google's
 * authorization URL. Once a session opens, the client's organization is loaded from the new
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using MqCenCore;
using VNDBUtils;
using Google.Apis.Sample.MVC4;
using MqUtilsNET;
using GSuiteAPI;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Mvc;
using System.Threading;
using Google.Apis.Auth.OAuth2.Web;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore
{
    public partial class GoogleSessionDispatcher
    {
        /// <summary>
        /// Must be unique in each integration
        /// </summary>
        const string ApplicationName = "VIZOR";

        // One per each integration (tenant/domain) ID
        private Dictionary<int, DirectoryService> _GoogleDirServices;

        public GoogleSessionDispatcher(MqCensusSessionCore session)
        {
            _GoogleDirServices = new Dictionary<int, DirectoryService>();
            _session = session;
        }

        /// <summary>
        /// Result stays false with the not-enabled redirect when the rule is null or disabled, or
        /// when an exception is thrown; on success Result is true and Redirect is empty.
        /// </summary>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller, GSuiteAPI.GSuiteClient gClient)
        {
            StandardResponse result = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm"
            };

            try
            {
                if ((importRule != null) && importRule.Enabled)
                {
                    // Create (serialize) a static object with Id's and secret keys from the database Integration record
                    AppFlowMetadata flowData = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey);

                    MqEventLog.LogInformation("AppFlowMetadata retrieved or created for Google tenant:" + importRule.TenantID, MqEventLog.EventLogLevel.VERBOSE);

                    AuthorizationCodeMvcApp mvcApp = new AuthorizationCodeMvcApp(controller, flowData);

                    // Check stored credentials from serialized files created by the OAuth Google service that works with SSO
                    MqEventLog.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID, MqEventLog.EventLogLevel.VERBOSE);
                    // Yields either a usable credential, stored or refreshed, or a redirect URI to
                    // Google's consent page when there is none.
                    AuthorizationCodeWebApp.AuthResult gAuthResult = await mvcApp.AuthorizeAsync(CancellationToken.None);

                    if (gAuthResult.Credential != null)
                    {
                        MqEventLog.LogInformation("Creating Directory Service with token issued on:" + gAuthResult.Credential.Token.IssuedUtc + " for user:" + gAuthResult.Credential.UserId, MqEventLog.EventLogLevel.VERBOSE);

                        DirectoryService directoryService =
                            new DirectoryService(new BaseClientService.Initializer()
                            {
                                HttpClientInitializer = gAuthResult.Credential,
                                ApplicationName = ApplicationName
                            });

                        result.Result = true;
                        result.Redirect = "";
                        // The indexer replaces any service cached earlier for this integration
                        // instead of throwing, so reopening a session swaps in the new credential.
                        _GoogleDirServices[importRule.ID] = directoryService;

                        // Do work after session was created
                        OnAfterOpenSession(directoryService, importRule, gClient);
                    }
                    else
                    {
                        MqEventLog.LogWarning("No token/could not authenticate. Redirecting to:\n" + gAuthResult.RedirectUri + "\nIntegration: " + importRule.ID);
                        // The caller must send the user to this URI to grant access; nothing is
                        // cached, so Get for this rule still returns any earlier service or null.
                        result.Redirect = gAuthResult.RedirectUri;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.", MqEventLog.EventLogLevel.VERBOSE);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }

        public DirectoryService Get(int integrationID)
        {
            DirectoryService ds = null;

            if (_GoogleDirServices.ContainsKey(integrationID))
            {
                ds = _GoogleDirServices[integrationID];
            }

            return ds;
        }

        /// <summary>
        /// The integration comes from the stored asset record's IntegrationSource, not from the
        /// object passed; an ID of zero or less, or a missing record, gives null.
        /// </summary>
        public DirectoryService Get(AssetBase asset)
        {
            DirectoryService ds = null;
            int assetRecID = asset.ID;

            if (assetRecID > 0)
            {
                DtsRecord rec = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetRecID);
                if (rec != null)
                {
                    int integrationId = rec.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    ds = Get(integrationId);
                }
            }

            return ds;
        }

        public bool Exists(int integrationID)
        {
            return _GoogleDirServices.ContainsKey(integrationID);
        }

        /// <summary>
        /// The cache is checked by the asset's IntegrationSource while OpenSession caches under
        /// importRule.ID, so both are expected to name the same integration.
        /// </summary>
        public async Task<StandardResponse> OpenSessionIfNeeded(Asset asset, ImportRule importRule, Controller controller, GSuiteAPI.GSuiteClient gClient)
        {
            StandardResponse result = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm"
            };
            int integrationId = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);

            if (!Exists(integrationId))
            {
                result = await OpenSession(importRule, controller, gClient);
            }
            else
            {
                // With a cached service no call to Google is made and its token is not checked
                // again.
                result.Result = true;
                result.Redirect = "";
            }

            return result;
        }

        private void OnAfterOpenSession(DirectoryService directoryService, ImportRule importRule, GSuiteClient gClient)
        {
            // Runs inside OpenSession's try after Result is set to true, so an exception here is
            // logged yet OpenSession still returns true with the service cached.
            gClient.LoadOrganization(directoryService, importRule);
        }
    }
}
