/*
 * Runs xunit tests of the GSuite controller and the asset list grid against a local StandInServer.
 * The server is seeded with one tenant JSON: a customer, two org units, 150 users and two Chrome
 * devices. For each test, the constructor wipes the server folder and starts the server. It then
 * saves a GSuite tenant import rule with the same client ID, clears that rule's flow data and
 * starts the MVC application. Controllers run on a fake HttpContextBase, and Connect walks the
 * OAuth redirects as a browser would. Tests then change records through SetValue, call an action
 * and check the local records or the server's tenant JSON.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using GoogleWorkspaceStandIn;
using GSuiteAPI;
using MqCenCore;
using MqCenCore.DtsIdentifiers;
using Newtonsoft.Json.Linq;
using ServiceCensusCore;
using ServiceCensusCore.Controllers;
using ServiceCensusCore.RequestResponseEntities;
using VNDBUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Census.Tests
{
    /// <summary>
    /// One test a job, through the web app's controllers and the first commit's classes, against the
    /// Google Workspace stand-in on a free loopback port.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Every controller sees this request URL, and Connect asserts that the OAuth callback
        /// redirects back to exactly this string.
        /// </summary>
        private const string AppUrl = "http://localhost/GSuite/GetToken?integrationID=1";
        /// <summary>
        /// Deleted in the constructor, so each test starts without files a previous test left in
        /// this folder.
        /// </summary>
        private readonly string _folder = BRAVOVIOInstallationPaths.ServerFolder();
        /// <summary>
        /// A new client ID per test; both the tenant JSON and the import rule carry it, and the
        /// logon test checks that MvcApplication.Start published it.
        /// </summary>
        private readonly string _clientId = Guid.NewGuid().ToString("N");
        private readonly StandInServer _google;
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _rule;

        public JobTests()
        {
            // Directory.Delete throws on a missing folder, hence the check; deleting recursively
            // removes all contents.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }

            // The seed is 150 users, u0 to u149 with emails user0 to user149. dev-1 is in /Staff
            // with asset tag, location and user annotations; dev-2 is in /Staff/Lost with none,
            // which the edit-push test fills in.
            JObject tenant = new JObject
            {
                ["clientId"] = _clientId,
                ["clientSecret"] = "secret",
                ["customer"] = JObject.Parse("{ id: 'C01', customerDomain: 'school.example', postalAddress: { organizationName: 'Example School', countryCode: 'US' } }"),
                ["orgunits"] = JArray.Parse("[ { orgUnitPath: '/Staff' }, { orgUnitPath: '/Staff/Lost' } ]"),
                ["users"] = new JArray(Enumerable.Range(0, 150).Select(i => new JObject { ["id"] = "u" + i, ["primaryEmail"] = "user" + i + "@school.example" })),
                ["chromeosdevices"] = JArray.Parse("[ { deviceId: 'dev-1', status: 'ACTIVE', orgUnitPath: '/Staff', annotatedAssetId: 'A-1', annotatedLocation: 'Main Office', annotatedUser: 'user0@school.example' },"
                                                 + "  { deviceId: 'dev-2', status: 'ACTIVE', orgUnitPath: '/Staff/Lost' } ]")
            };
            // The port comes from the GoogleApiBaseUri app setting, so requests the app sends to
            // that base URI reach this server.
            _google = new StandInServer(tenant.ToString(), new Uri(ConfigurationManager.AppSettings["GoogleApiBaseUri"]).Port);


            _session = new MqCensusSessionCore();
            // A tenant rule for GSuite, enabled, with the client ID, secret and customer ID C01
            // that match the tenant JSON.
            FieldValueCollection rule = new FieldValueCollection();
            rule.Add(ConfigurationItem.DtsFields.Type, (int)ImportRule.ImportEntityType.Tenant);
            rule.Add(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GSuite);
            rule.Add(ConfigurationItem.DtsFields.Enabled, YesNo.Values.Yes);
            rule.Add(ConfigurationItem.DtsFields.ClientID, _clientId);
            rule.Add(ConfigurationItem.DtsFields.SecretKey, "secret");
            rule.Add(ConfigurationItem.DtsFields.TenantID, "C01");
            // The record added to the configuration items project is read back as an ImportRule;
            // its ID is used by GetToken, AuthCallback and Reset.
            _rule = ImportRuleCollection.Get(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.Add(rule), _session);
            // Clears any OAuth flow data kept under this rule ID, so a test's first GetToken
            // answers with a consent redirect rather than a JSON result.
            AuthResources.ClearFlowData(_rule.ID);
            // Runs after the rule is saved; the logon test calls it again after changing a
            // setting.
            MvcApplication.Start(_session);
        }

        public void Dispose()
        {
            // Stops the server, so the next test's constructor can start a new one on the same
            // configured port.
            _google.Dispose();
        }

        /// <summary>
        /// A controller on a request for the URL. (System.Web's HttpContext and HttpUtility would
        /// switch the process to web configuration, which has no settings outside a web host.)
        /// </summary>
        private static T Controller<T>(string url) where T : Controller, new()
        {
            T controller = new T();
            // RouteData is empty and the request overrides only Url and Params; any other
            // HttpRequestBase or HttpContextBase member an action touches throws
            // NotImplementedException.
            controller.ControllerContext = new ControllerContext(new Context(new Request(new Uri(url))), new RouteData(), controller);
            return controller;
        }

        private class Request : HttpRequestBase
        {
            private readonly Uri _url;

            public Request(Uri url)
            {
                _url = url;
            }

            public override Uri Url => _url;
            /// <summary>
            /// Parsed from the query string on each access, so "?integrationID=1" yields
            /// integrationID = 1; there are no form or cookie values.
            /// </summary>
            public override NameValueCollection Params => StandInServer.ParseForm(_url.Query);
        }

        private class Context : HttpContextBase
        {
            private readonly HttpRequestBase _request;

            public Context(HttpRequestBase request)
            {
                _request = request;
            }

            public override HttpRequestBase Request => _request;
        }

        private static StandardResponse Response(ActionResult result)
        {
            // Expects a JsonResult carrying a StandardResponse; a redirect or other result throws
            // InvalidCastException and fails the test.
            return (StandardResponse)((JsonResult)result).Data;
        }

        private JObject Device(string id)
        {
            // Reads the server's live tenant JSON, so pushes and actions show up here; Single
            // throws unless exactly one device has the ID.
            return _google.Tenant["chromeosdevices"].OfType<JObject>().Single(d => (string)d["deviceId"] == id);
        }

        /// <summary>
        /// GetToken, the consent at the stand-in and the app's OAuth callback, as a browser follows them.
        /// </summary>
        private async Task Connect()
        {
            // Before consent, GetToken must redirect to the server's o/oauth2/auth URL.
            RedirectResult consent = (RedirectResult)await Controller<GSuiteController>(AppUrl).GetToken(_rule.ID);
            Assert.StartsWith(_google.BaseUrl + "o/oauth2/auth", consent.Url);

            // Redirects are not followed, so the consent response's Location header, the app's
            // callback URL, can be read instead of requested.
            using (HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                string callback = (await browser.GetAsync(consent.Url)).Headers.Location.ToString();
                NameValueCollection query = StandInServer.ParseForm(new Uri(callback).Query);
                // The code and state from the callback query go to AuthCallback, which must
                // redirect back to AppUrl once the token is stored.
                RedirectResult back = (RedirectResult)await Controller<GSuiteController>(callback).AuthCallback(_rule.ID, query["code"], query["state"]);
                Assert.Equal(AppUrl, back.Url);
            }
        }

        private void SetValue(VNProject.ProjTemplate template, int id, FieldDefinition field, object value)
        {
            FieldValueCollection values = new FieldValueCollection();
            values.Add(field, value);
            // Updates a single field of a single record; callers reload the rule afterwards when a
            // changed rule field must take effect.
            _session.Projects.Get(template).Records.GetRecord(id).Update(values);
        }

        private int CountStaff()
        {
            SQLStatementBuilder staff = new SQLStatementBuilder();
            // Counts user records in the Staff category, which is how the tests count synced
            // Google users.
            staff.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.UserCategory.Staff);
            return _session.Projects.GetUsersProject().Records.GetIDs(staff).Length;
        }

        private async Task SyncUsersAndDevices()
        {
            await Connect();
            // Users are synced first and their result is not checked; the device test later
            // resolves dev-1's annotatedUser to a user account.
            await Controller<GSuiteController>(AppUrl).SyncUsers(_rule);
            Assert.True(Response(await Controller<GSuiteController>(AppUrl).SyncDevices(_rule)).Result);
        }

        [Fact]
        public async Task ConnectStoresTheTokenAndLinksTheTenantsOrganization()
        {
            await Connect();

            // After Connect, the same call returns a JSON response with Result true instead of a
            // consent redirect.
            Assert.True(Response(await Controller<GSuiteController>(AppUrl).GetToken(_rule.ID)).Result);
            Assert.Equal("Example School", ImportRuleCollection.Get(_rule.ID, _session).Organization.Name);
            // The expected email is info@ followed by the tenant's customerDomain, school.example.
            Assert.Equal("info@school.example", ImportRuleCollection.Get(_rule.ID, _session).Organization.DtsRec.GetFieldValueS(UserAccount.DtsFields.Email_1));
        }

        [Fact]
        public async Task SyncUsersFollowsSyncUsersAndMaximumItems()
        {
            await Connect();
            // With SyncUsers set to No, the sync must create no staff accounts.
            SetValue(VNProject.ProjTemplate.ConfigurationItems, _rule.ID, ConfigurationItem.DtsFields.SyncUsers, YesNo.Values.No);
            await Controller<GSuiteController>(AppUrl).SyncUsers(_rule);
            Assert.Equal(0, CountStaff());

            SetValue(VNProject.ProjTemplate.ConfigurationItems, _rule.ID, ConfigurationItem.DtsFields.SyncUsers, YesNo.Values.Yes);
            SetValue(VNProject.ProjTemplate.ConfigurationItems, _rule.ID, ConfigurationItem.DtsFields.MaximumItems, 50);
            // The rule is reloaded because SetValue changes the stored record, not _rule. From 150
            // users, the test expects 100 staff with MaximumItems 50 and all 150 once the limit is
            // null.
            await Controller<GSuiteController>(AppUrl).SyncUsers(ImportRuleCollection.Get(_rule.ID, _session));
            Assert.Equal(100, CountStaff());

            SetValue(VNProject.ProjTemplate.ConfigurationItems, _rule.ID, ConfigurationItem.DtsFields.MaximumItems, null);
            await Controller<GSuiteController>(AppUrl).SyncUsers(ImportRuleCollection.Get(_rule.ID, _session));
            Assert.Equal(150, CountStaff());
        }

        [Fact]
        public async Task SyncDevicesImportsOrgUnitsAndUpdatesAssetsOnASecondSync()
        {
            await SyncUsersAndDevices();
            // A second sync must update assets 1 and 2 in place rather than add new records, as
            // the ID check below asserts.
            await Controller<GSuiteController>(AppUrl).SyncDevices(_rule);

            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            // Org units become choice values of the Organizational_Unit field, including
            // /Staff/Lost, which only dev-2 uses.
            Assert.True(assets.Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues.ValueExists("/Staff/Lost"));
            Assert.Equal(new[] { 1, 2 }, assets.Records.GetIDs(new SQLStatementBuilder()));
            Asset asset = new Asset(_session, 1);
            Assert.Equal("A-1", asset.AssetTag);
            // Location is stored as a choice ID; ConvertToChoiceName maps it back to dev-1's
            // annotatedLocation.
            Assert.Equal("Main Office", assets.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location));
            Assert.Equal("user0@school.example", _session.UserAccounts.Get(asset.AllocatedToPerson).DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1));
        }

        [Fact]
        public async Task AssetEditsArePushedToTheDevice()
        {
            await SyncUsersAndDevices();
            SetValue(VNProject.ProjTemplate.Assets, 2, Asset.DtsFields.Notes, "screen cracked");
            // The test expects Location choice 1 to be named "Main Office", as the push below
            // asserts.
            SetValue(VNProject.ProjTemplate.Assets, 2, Asset.DtsFields.Location, 1);
            SetValue(VNProject.ProjTemplate.Assets, 2, Asset.DtsFields.AllocatedToPerson, _session.UserAccounts.Get(new Asset(_session, 1).AllocatedToPerson).ID);
            Assert.True(Response(await Controller<GSuiteController>(AppUrl).UpdateDevicesInGoogle(_rule)).Result);

            Assert.Equal("screen cracked", (string)Device("dev-2")["notes"]);
            Assert.Equal("Main Office", (string)Device("dev-2")["annotatedLocation"]);
            Assert.Equal("user0@school.example", (string)Device("dev-2")["annotatedUser"]);

            SetValue(VNProject.ProjTemplate.Assets, 1, Asset.DtsFields.AssetTag, "A-1b");
            // UpdateDevice pushes one asset by record ID, here a changed asset tag for dev-1.
            Assert.True(Response(await Controller<GSuiteController>(AppUrl).UpdateDevice(1)).Result);
            Assert.Equal("A-1b", (string)Device("dev-1")["annotatedAssetId"]);
        }

        [Fact]
        public async Task UpdateOUMovesTheDeviceAndRefusesAnUnknownOU()
        {
            await Connect();

            // A known OU moves the device; an unknown one gives Result false.
            Assert.True(Response(await Controller<GSuiteController>(AppUrl).UpdateOU("dev-1", "/Staff/Lost", _rule)).Result);
            Assert.Equal("/Staff/Lost", (string)Device("dev-1")["orgUnitPath"]);
            Assert.False(Response(await Controller<GSuiteController>(AppUrl).UpdateOU("dev-1", "/Nowhere", _rule)).Result);
        }

        [Fact]
        public async Task PendingActionsRunByNameOrNumberAndAreCleared()
        {
            await SyncUsersAndDevices();
            SetValue(VNProject.ProjTemplate.Assets, 1, Asset.DtsFields.ToDoActions, "Disable");
            SetValue(VNProject.ProjTemplate.Assets, 2, Asset.DtsFields.ToDoActions, ((int)Asset.Action.reboot).ToString());

            Assert.True(Response(Controller<GSuiteController>(AppUrl).ExecutePendingActions()).Result);
            Assert.Equal("DISABLED", (string)Device("dev-1")["status"]);
            Assert.Equal("REBOOT", (string)Device("dev-2")["commands"][0]["type"]);
            Assert.Equal("", new Asset(_session, 1).ToDoActions);
            Assert.Contains("reboot", _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(2).GetFieldValueS(Asset.DtsFields.ActivityLog));

            SetValue(VNProject.ProjTemplate.Assets, 1, Asset.DtsFields.ToDoActions, "[\"reenable\", " + (int)Asset.Action.reboot + "]");
            Controller<GSuiteController>(AppUrl).ExecutePendingActions();
            Assert.Equal("ACTIVE", (string)Device("dev-1")["status"]);
            Assert.Equal("REBOOT", (string)Device("dev-1")["commands"][0]["type"]);
            Assert.Equal("", new Asset(_session, 1).ToDoActions);

            SetValue(VNProject.ProjTemplate.Assets, 1, Asset.DtsFields.ToDoActions, "explode");
            Controller<GSuiteController>(AppUrl).ExecutePendingActions();
            Assert.Equal("explode", new Asset(_session, 1).ToDoActions);
        }

        [Fact]
        public void AnInvalidGoogleCredentialGivesAnEmptyLogon()
        {
            // A credential that is not a valid Google token gives a logon result with a null user
            // name and null email, not an exception.
            ExternalLogonInfo info = (ExternalLogonInfo)((JsonResult)Controller<GSuiteController>("http://localhost/GSuite/Logon?credential=not-a-token").Logon()).Data;

            Assert.Null(info.UserName);
            Assert.Null(info.UserAccount.Email);
        }

        [Fact]
        public async Task LogonIsConfiguredFromTheSettingAndResetAsksForConsentAgain()
        {
            // The setting takes effect only after MvcApplication.Start runs again, which publishes
            // the rule's client ID as a global variable.
            _session.Settings.SetSettingValue((int)ConfigurationItemManager.Setting.ShowExternalLogonGSuite, YesNo.Values.Yes);
            MvcApplication.Start(_session);
            Assert.Equal(_clientId, GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID));

            await Connect();
            // After Reset, GetToken must redirect for consent again even though Connect had stored
            // a token.
            Controller<GSuiteController>(AppUrl).Reset(_rule.ID);
            Assert.IsType<RedirectResult>(await Controller<GSuiteController>(AppUrl).GetToken(_rule.ID));
        }

        [Fact]
        public async Task TheAssetGridHasRowsCellsSortTypesAndRecordURLs()
        {
            await SyncUsersAndDevices();
            // Two named columns plus the flag; the XML has a head of column sort types and one row
            // per asset.
            string xml = ((ContentResult)Controller<ListController>("http://localhost/List/Grid").Grid(VNProject.ProjTemplate.Assets, "Asset Tag,AllocatedToPerson", true)).Content;
            XElement rows = XElement.Parse(xml);

            Assert.Equal(new[] { "int", "int", "str", "int", "str" }, rows.Element("head").Elements("column").Select(c => (string)c.Attribute("sort")));
            // The five expected cells of the first row, ending with that record's view URL.
            Assert.Equal(new[] { "1", "1", "A-1", "2", "/Records/View/1?project=3" }, rows.Elements("row").First().Elements("cell").Select(c => c.Value));
            Assert.Equal(2, rows.Elements("row").Count());

            DataListInfo listInfo = new DataListInfo();
            // A title with & and < checks that the schema escapes text: XElement.Parse would fail
            // on raw markup, and Value returns the unescaped title.
            listInfo.Layout.Columns.Add(new ListLayoutColumn { Title = "Tag & <Class>", FieldID = Asset.DtsFields.AssetTag.ID });
            XElement head = XElement.Parse(new ListGrid(_session.Projects.Get(VNProject.ProjTemplate.Assets)).GetColumnsSchema(listInfo));
            Assert.Equal("Tag & <Class>", head.Elements("column").Last().Value);
        }
    }
}
