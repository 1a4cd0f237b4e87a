/*
 * Turns Google integration jobs into MVC actions that share the application's single GSuiteClient.
 * A job action first makes sure the import rule's Google session is open, through WithSession or
 * OpenSessionIfNeeded, and runs the job only when that step succeeded. Respond then turns the
 * StandardResponse into a trip to Google for consent or a JSON answer. AuthCallback ends the
 * consent round: it trades Google's code for a token and returns the browser to the page recorded
 * in the state value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Sample.MVC4;
using GSuiteAPI;
using MqCenCore;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The web face of the Google integration: one action a job, answering its StandardResponse as
    /// JSON, or following its Redirect when Google's consent is needed.
    /// </summary>
    public class GSuiteController : Controller
    {
        private static GSuiteClient Client
        {
            get { return MvcApplication.GSuite; }
        }

        private ActionResult Respond(StandardResponse response)
        {
            // A redirect is chosen only for a failure that carries a URL; for example Result false
            // with an empty Redirect still answers JSON, so the caller sees the failure.
            return !response.Result && !string.IsNullOrEmpty(response.Redirect)
                ? (ActionResult)Redirect(response.Redirect)
                : Json(response, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Runs the job once the rule's Google session is open, opening it when it is not.
        /// </summary>
        private async Task<ActionResult> WithSession(ImportRule importRule, Func<bool> job)
        {
            // Starts as success so that, when the session already exists, the job runs without any
            // session call.
            StandardResponse response = new StandardResponse { Result = true, Redirect = "" };

            // A null rule also takes the opening path, so its ID is never read.
            if (importRule == null || !Client.GoogleSessionDispatcher.Exists(importRule.ID))
            {
                response = await Client.GoogleSessionDispatcher.OpenSession(importRule, this, Client);
            }

            if (response.Result)
            {
                // The job's bool replaces Result; the sync jobs always give true, so only UpdateOU
                // can report false here.
                response.Result = job();
            }

            return Respond(response);
        }

        public async Task<ActionResult> GetToken(int integrationID = 0)
        {
            return Respond(await Client.GetToken(integrationID, this));
        }

        public async Task<ActionResult> AuthCallback(int id, string code, string state)
        {
            AppFlowMetadata flowData = AuthResources.GetFlowData(id);
            string userId = flowData.GetUserId(this);
            // The redirect URI is rebuilt by resolving flowData.AuthCallback against the current
            // request URL, since OAuth needs it to match the one sent when consent was asked.
            await flowData.Flow.ExchangeCodeForTokenAsync(userId, code, new Uri(Request.Url, flowData.AuthCallback).ToString(), CancellationToken.None);
            return Redirect(await AuthWebUtility.ExtracRedirectFromState(flowData.Flow.DataStore, userId, state));
        }

        public Task<ActionResult> SyncUsers(ImportRule importRule)
        {
            return WithSession(importRule, () => { Client.SyncUsers(importRule); return true; });
        }

        public Task<ActionResult> SyncDevices(ImportRule importRule)
        {
            return WithSession(importRule, () => { Client.SyncDevices(importRule); return true; });
        }

        public Task<ActionResult> UpdateDevicesInGoogle(ImportRule importRule)
        {
            return WithSession(importRule, () => { Client.UpdateDevicesInGoogle(importRule); return true; });
        }

        public Task<ActionResult> UpdateOU(string deviceID, string newOU, ImportRule importRule)
        {
            return WithSession(importRule, () => Client.UpdateOU(deviceID, newOU, importRule));
        }

        public async Task<ActionResult> UpdateDevice(int assetID)
        {
            Asset asset = new Asset(MvcApplication.Session, assetID);
            // The rule comes from the asset's IntegrationSource field, read as a number where NULL
            // reads as 0.
            ImportRule importRule = ImportRuleCollection.Get(asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource), MvcApplication.Session);
            StandardResponse response = await Client.GoogleSessionDispatcher.OpenSessionIfNeeded(asset, importRule, this, Client);

            if (response.Result)
            {
                response.Result = Client.UpdateDevice(asset);
            }

            return Respond(response);
        }

        public ActionResult ExecutePendingActions()
        {
            // There is no session step here, so the answer is always JSON, even when the pending
            // actions report false.
            return Json(new StandardResponse { Result = Client.ExecutePendingActions(this) }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Reset(int integrationID)
        {
            Client.Reset(integrationID);
            return Json(new StandardResponse { Result = true }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult Logon()
        {
            return Json(GSuiteClient.GetLogonInfo(Request));
        }
    }
}
