/*
 * Connects the census system to a Google tenant through the Admin Directory API and Google
 * ID-token sign-in. Users are pulled a page at a time and fed to a user import rule. Org unit
 * paths are merged into the assets' Organizational_Unit choice list before devices are imported.
 * Asset edits and OU moves are pushed back to Google. All calls share _session and a
 * GoogleSessionDispatcher that hands out a directory service per import rule ID.
 * ConfigureAuthentication must publish the client ID before IsValidToken can check a token's
 * audience. Most public methods catch and log exceptions and return false, null or defaults
 * instead of throwing.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth;
using static Google.Apis.Auth.GoogleJsonWebSignature;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MqCenCore;
using MqCenCore.DtsIdentifiers;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter;
using ServiceCensusCore.ModelBinders;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using VNDBUtils;

namespace GSuiteAPI
{
    public partial class GSuiteClient : RecordImporter.IExternalEntityActionExecuter
    {
        
        /// <summary>
        /// Key under which GlobalVariables holds the OAuth client ID. ConfigureAuthentication
        /// writes it from the first GSuite tenant rule, and IsValidToken reads it as the only
        /// accepted token audience.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

        /// <summary>
        /// Relative folder, with a backslash separator, that the constructor joins onto the server
        /// installation folder to form _importFilePath.
        /// </summary>
        private const string IMPORT_FOLDER_CHROMEBOOKS = "Import\\ExternalData\\ChromeOsDevices";
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        /// <summary>
        /// Page size sent with every users list request in GetUsersRequest, so a tenant with 250
        /// users is fetched as pages of 100, 100 and 50.
        /// </summary>
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        //To simulate the google calls
        private string _importFilePath;
        /// <summary>
        /// Per-session dispatcher; Get(id) returns the directory service for the import rule or
        /// integration with that ID, and OpenSession runs the credential flow used by GetToken.
        /// </summary>
        internal ServiceCensusCore.GoogleSessionDispatcher GoogleSessionDispatcher;
        public bool Simulation = false;
        

        /// <summary>
        /// Builds the client for one session: it creates the dispatcher, resolves the import folder
        /// and runs the standard-field setup on the configuration items project. This setup runs
        /// before any method reads ConfigurationItem fields such as SyncUsers, MaximumItems or
        /// LostOU.
        /// </summary>
        public GSuiteClient(MqCensusSessionCore session)
        {
            _session = session;
            GoogleSessionDispatcher = new ServiceCensusCore.GoogleSessionDispatcher(session);
            // For example, a server folder of C:\Server gives
            // C:\Server\Import\ExternalData\ChromeOsDevices.
            _importFilePath = System.IO.Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), IMPORT_FOLDER_CHROMEBOOKS);
            
            VNProject configurationProject = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
            ConfigurationSetup setup = new ConfigurationSetup(configurationProject);

            DtsFieldsMgr dtsFieldsMgr = new DtsFieldsMgr(session, configurationProject);
            
            // Runs on every construction, so every client instance repeats the field setup for the
            // configuration project.
            setup.Setup_StandardFields(dtsFieldsMgr);

        }

        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            
            IList<MobileDevice> results = null;
            
            return results;
        }

        /// <summary>
        /// Returns six fixed ChromeOsDevice records in place of a live directory call. They vary in
        /// org unit path (Staff, Lost, Repair, Retired, Stock), and some have a blank annotated
        /// location or user. This lets import and mapping code be exercised without a tenant.
        /// </summary>
        private IList<ChromeOsDevice> GetChromeOsDevices_Sim()
        {
            
            IList<ChromeOsDevice> results = new List<ChromeOsDevice>();

            // Request data    
            ChromeOsDevice device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3455";
            device.AnnotatedLocation = "USA \\ New York \\ West Campus";
            device.AnnotatedUser = "user.one@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
            device.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;";
            device.EthernetMacAddress = "";    
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/3/2019");
            device.MacAddress = "d8f2ca758596";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 1, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Staff";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "0WQF91BM500339D";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);

            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3457";
            device.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
            device.AnnotatedUser = "Sam Example";
            device.BootMode = "Verified";
            device.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
            device.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/3/2019");
            device.MacAddress = "d8f2ca768004";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 2, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Staff";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "0WQF91BM500910R";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);

            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3459";
            device.AnnotatedLocation = "USA \\ New York \\ Chelsea Office";
            device.AnnotatedUser = "user.two@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
            device.ETag = "&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "489D7BD80DBA";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 3, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Lost";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "6GZUG63H88LBNTE";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);

            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3460";
            device.AnnotatedLocation = "";
            device.AnnotatedUser = "user.two@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";
            device.ETag = "&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "F1BFA80A6BB8";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 4, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Repair";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            // This serial number matches the third device's, so the sample set contains two
            // devices with one serial.
            device.SerialNumber = "6GZUG63H88LBNTE";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);     
            
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3461";
            device.AnnotatedLocation = "";
            device.AnnotatedUser = "";
            device.BootMode = "Verified";
            device.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
            device.ETag = "&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "7B0B39DCBA98";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 5, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Retired";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "6RXSKLD4SM3Z8VG";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3462";
            device.AnnotatedLocation = "USA \\ New York \\ Chelsea Office \\ Ground Floor";
            device.AnnotatedUser = "";
            device.BootMode = "Verified";
            device.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
            device.ETag = "&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "77C4FBBD131E";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 6, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Stock";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "SNBK7BBY6PBCK7J";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            results.Add(device);

            
            return results;
        }
        
        /// <summary>
        /// Pulls users from the tenant page by page and syncs each page through a UserImportRule.
        /// New users get Staff as their category and, when the rule has one, the rule's
        /// organization. The loop ends when there is no next page token, when a page fetch fails,
        /// or when the configured item limit is reached.
        /// </summary>
        public void SyncUsers(ImportRule importRule)
        {

            try 
            {
                MqEventLog.LogInformation("Getting users for integrationID ID:" + importRule.ID);
                
                // Sync runs unless SyncUsers is explicitly No, so an unset or any other value
                // still syncs.
                if (importRule != null && importRule.DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.SyncUsers) != YesNo.Values.No)
                {

                    UserImportRule userRule = new UserImportRule(_session, importRule);
                        
                    if (importRule.Organization != null)
                    {
                        // The default applies only to records that arrive without an organization
                        // value; the ID is written as a string because AddDefaultValue takes text.
                        userRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, importRule.Organization.ID.ToString());
                        MqEventLog.LogInformation("Default value for Organization ID:" + importRule.Organization.ID);
                    }

                    //Classify this user as a Staff.
                    userRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.UserCategory.Staff).ToString());

                    //Get the user from Google
                    Users users = GetUsersRequest("", importRule);

                    int currPage = 0;

                    // MaximumItems of zero or less means no limit, because the break below also
                    // requires maxItems > 0.
                    int maxItems = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

                    // GetUsersRequest returns null on any failure, so a failed first or later
                    // fetch ends the loop the same way as running out of pages.
                    while (users != null)
                    {
                        var usersSrc = users.UsersValue;
                        
                        currPage++;
                        
                        //Sets the converter to be used to transform the users
                        userRule.CustomConverter = new RecordImporter.GoogleUserDataConverter(_session, importRule, GoogleSessionDispatcher.Get(importRule.ID));
                        //synchronize the users in Google with the ones in Mq
                        userRule.SyncPage(usersSrc);

                        // The limit is checked only after a whole page is synced, so it can be
                        // overshot. With maxItems 150 and pages of 100, TotalProcessed reaches 100
                        // after page one and the loop continues; after page two it is 200, and the
                        // loop stops.
                        if (importRule.TotalProcessed >= maxItems && maxItems > 0)
                        {
                            //Sometimes for testing we dont want to import more than X number of items
                            MqEventLog.LogInformation("Exiting the import because there's a limit of " + maxItems);
                            users = null;
                            break;
                        }

                        //Check if there are more pages to get
                        if (!String.IsNullOrEmpty(users.NextPageToken))
                        {
                            MqEventLog.LogInformation("Finish synchronizing page " + currPage + ". There are more users to sync.");
                            // Passes the token from the page just synced, so the next request
                            // resumes where that page ended.
                            users = GetUsersRequest(users.NextPageToken, importRule);
                        }
                        else
                        {
                            MqEventLog.LogInformation("Finish synchronizing page " + currPage + ". No more users");
                            users = null;
                            break;
                        }
                        
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:" + importRule.ID);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        

        /// <summary>
        /// Refreshes the org unit choices first and then runs the asset importer for this rule's
        /// tenant through the rule's directory service. A null rule does nothing.
        /// </summary>
        public void SyncDevices(ImportRule importRule)
        {
            
            try
            {
                MqEventLog.LogInformation("Starting synchronization with Google.");

                if (importRule != null)
                {
                    // Runs before Import so that the Organizational_Unit choice list already holds
                    // every OU path the tenant reports when assets are imported.
                    SyncOUs(importRule);

                    RecordImporter.GoogleAssetImporter gAssetImporter 
                                        = new RecordImporter.GoogleAssetImporter(GoogleSessionDispatcher.Get(importRule.ID), _session, importRule);

                    gAssetImporter.Import();
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }
        
        /// <summary>
        /// Reads the ID token from the request's "credential" parameter and validates it through
        /// the string overload.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            string token = MqCenUtils.IfNull(request.Params["credential"]);
            return GetLogonInfo(token);
        }

        /// <summary>
        /// Validates a Google ID token and maps its claims onto a new ExternalLogonInfo for an
        /// OAuth2 user in the Employees group. When the token fails validation or an exception
        /// occurs, the info is returned without any of these fields set.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(string token)
        {

            ExternalLogonInfo info = new ExternalLogonInfo();

            try
            {
                MqEventLog.LogInformation("GetLogonInfo. token received.");

                Payload payload = null;

                //validate token from Google
                if (IsValidToken(token, ref payload))
                {
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + payload.Subject);
                    info.UserName = payload.Email;
                    info.UserAccount.UserName = info.UserName;
                    info.UserAccount.Email = payload.Email;
                    info.UserAccount.FirstName = payload.GivenName;
                    info.UserAccount.LastName = payload.FamilyName;
                    info.UserAccount.PictureURL = payload.Picture;
                    info.UserAccount.ExternalID = payload.Subject; //This is the "unchanging identifier for their Google account"
                    info.UserAccount.Authentication = (int)UserAccount.AuthenticationType.OAuth2;
                    // Every Google sign-in is placed in the built-in Employees group only,
                    // whatever the account's role in the tenant.
                    info.UserAccount.Groups = new string[]{ UserGroup.BuiltinGroups.Employees.Name };
                    
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);

            }

            return info;
        }

        

        /// <summary>
        /// Returns true only when the signature check finishes within 10 seconds and yields a
        /// payload, which is then written to the ref parameter. On timeout or on a validation
        /// exception, which surfaces through the task as an AggregateException, it returns false
        /// and payload keeps the caller's value.
        /// </summary>
        public static bool IsValidToken(string token, ref Payload payload)
        {
            bool isValid = false;
            try
            {
                // The audience must equal the client ID that ConfigureAuthentication stored.
                // Tokens issued for any other client are rejected by ValidateAsync.
                var settings = new ValidationSettings()
                {
                    Audience = new List<string>(){ GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID) }
                };

                var validation = GoogleJsonWebSignature.ValidateAsync(token, settings);
                
                // Blocks the calling thread for at most 10000 ms; a slow validation counts as
                // invalid instead of hanging the sign-in request.
                if (validation.Wait(10000))
                {
                    MqEventLog.LogInformation("token validated with result:" + validation.Result);
                    payload = validation.Result;
                    isValid = true;
                }
                else
                {
                    isValid = false;
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return isValid;

        }

        /// <summary>
        /// Moves one device to another org unit with a MoveDevicesToOu request on the rule's
        /// tenant. It returns true only when the request runs and the response body is empty.
        /// </summary>
        public bool UpdateOU(string deviceID, string newOU, ImportRule importRule)
        {

            bool result = false;

            MqEventLog.LogInformation("Directory Service opened, moving device:" + deviceID + " to OU:" + newOU);

            try
            {
                if (importRule != null)
                {
                    //Create the json required to sent the commands
                    ChromeOsMoveDevicesToOu deviceCommand = new ChromeOsMoveDevicesToOu();
                    deviceCommand.DeviceIds = new string[] { deviceID };

                    ChromeosdevicesResource.MoveDevicesToOuRequest resourceRequest =
                        GoogleSessionDispatcher.Get(importRule.ID).Chromeosdevices.MoveDevicesToOu(deviceCommand, importRule.TenantID, newOU);

                    //Execute the command
                    string response = resourceRequest.Execute();

                    // An empty response string is treated as success; any text returned is logged
                    // as an error, and the method returns false.
                    if (String.IsNullOrEmpty(response))
                    {
                        result = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + response);
                    }

                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }


        /// <summary>
        /// Lists all org units of the rule's tenant and adds each unit's path as a choice on the
        /// assets' Organizational_Unit field. Paths already present are skipped, so repeat runs add
        /// only new units and never remove old ones.
        /// </summary>
        public void SyncOUs(ImportRule importRule) 
        {
            try
            {
                if (importRule != null)
                {
                    MqEventLog.LogInformation("Synchronizing OUs for customer ID:" + importRule.TenantID);
                    OrgunitsResource.ListRequest request = GoogleSessionDispatcher.Get(importRule.ID).Orgunits.List(importRule.TenantID);
                    // All asks for every unit in the tree rather than only the direct children of
                    // the root.
                    request.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                    IList<OrgUnit> organizationUnits = request.Execute().OrganizationUnits;


                    Field field = _session.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Organizational_Unit);
                    ChoiceTable ct = field.ChoiceValues;

                    foreach(OrgUnit unit in organizationUnits)
                    {
                        string ouPath = unit.OrgUnitPath;

                        // Checking ValueExists first keeps the choice table free of duplicate
                        // paths when the sync runs again.
                        if (!ct.ValueExists(ouPath))
                        {
                            ct.AddChoiceToDB(ouPath);
                        }
                    }


                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }

        /// <summary>
        /// Publishes the ShowExternalLogonGSuite setting to GlobalVariables. When the setting is
        /// Yes, it also publishes the ClientID of the first GSuite tenant rule as the token
        /// audience. When the setting is not Yes or no rule exists, the client ID global is left as
        /// it was.
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                YesNo.Values setting = _session.Settings.GetSettingValueYN((int)ConfigurationItemManager.Setting.ShowExternalLogonGSuite);
                
                MqEventLog.LogInformation("Initializing Authentication in BRAVOVIO via Google. Should enable?:" + setting);

                // Stored as the integer value of the YesNo enum under the setting's enum name.
                GlobalVariables.Set(ConfigurationItemManager.Setting.ShowExternalLogonGSuite.ToString(), (int)setting);

                //If show authentication then setup authentication for all domains
                if (setting == YesNo.Values.Yes)
                {
                    //Finds a google active config item. 
                    //With the assumption that eventually only ONE google config will be active.
                    ImportRule rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Tenant, ImportRule.SourceSystemType.GSuite, _session);

                    if (rule != null)
                    {
                        //Set authentication for this domain.
                        MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + rule.ClientID);
                        // IsValidToken reads this value, so a sign-in token can only be validated
                        // after this line has run.
                        GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, rule.ClientID);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                
            }

        }

        /// <summary>
        /// Ensures the import rule points at the organization whose ExternalID equals the tenant
        /// ID. It links or creates one through LinkToOrganization when no such organization exists.
        /// Nothing happens without a directory service or a tenant ID.
        /// </summary>
        internal void LoadOrganization(DirectoryService directoryService, ImportRule importRule)
        {

            try
            {
                if (directoryService != null && !string.IsNullOrEmpty(importRule.TenantID))
                {
                    //Links this particular rule to a prexisting org:

                    OrganizationAccount org = _session.Organizations.FindWithExternalID(importRule.TenantID);
                    // If no organization carries the tenant ID yet, LinkToOrganization either
                    // matches one by email domain or creates one.
                    if (org == null)
                    {
                        //Creates a new organization if neccesary.
                        //Link the organiation to the integration definition
                        LinkToOrganization(directoryService, importRule);
                    }
                    else if (importRule.Organization == null || importRule.Organization.ID != org.ID)
                    {
                        importRule.Organization = org;
                    }

                    // Organization can still be null here if LinkToOrganization found no domain,
                    // so the ID is read with a null-conditional.
                    MqEventLog.LogInformation("Using organization:" + importRule.Organization?.ID + " for Google tenant " + importRule.TenantID);
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Create a new org based on the customer data on Google.
        /// </summary>
        /// <param name="directoryService"></param>
        /// <param name="importRule"></param>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            // Builds an organization from the Google customer record and falls back to the
            // tenant's domain list when the customer has no domain. It then either stamps the
            // tenant ID on an existing organization that uses that email, or creates a new one. If
            // no domain is found at all, importRule.Organization is left unchanged.
            try
            {
               //Get the organization info
                UserAccountBase vnOrg = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);

                if (string.IsNullOrWhiteSpace(vnOrg.Email))
                {
                    SetOrganizationDomainFromGoogleDomains(directoryService, vnOrg, importRule.TenantID);
                }

                if (!string.IsNullOrEmpty(vnOrg.Email))
                {
                    //i need to set an standard email account for the org.
                    //i am using info@<domain>
                    if (!vnOrg.Email.Contains("@"))
                    {
                        vnOrg.Email = "info@" + vnOrg.Email;
                    }

                    //Find if you can get them by the email
                    OrganizationAccount existingOrg = _session.Organizations.FindFromMemberEmail(vnOrg.Email);
                    
                    if (existingOrg != null)
                    {
                        MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is already using the email domain " + vnOrg.Email + " but not using the external customer id (Tenant): " + importRule.TenantID
                            + "\nUpdating the organization to have the external id for faster lookup.");

                        // Writing the tenant ID as ExternalID lets the next LoadOrganization find
                        // this organization directly through FindWithExternalID, without the email
                        // lookup.
                        FieldValueCollection fieldValues = existingOrg.DtsRec.FieldValuesToSave();
                        fieldValues.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                        existingOrg.DtsRec.Update(fieldValues);
                        importRule.Organization = existingOrg;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + vnOrg.Email);
                        // The new organization's record ID is wrapped in an OrganizationAccount
                        // and assigned to the rule, so callers see the link straight away.
                        int orgID = _session.Organizations.Create(vnOrg);
                        importRule.Organization = new OrganizationAccount(_session, orgID);
                    }
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Sets all the available field in the UserAccount object available from Google. 
        /// </summary>
        /// <param name="customerID">ID retrieved from google account API</param>
        private UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            // If the customer request throws, the error is logged and the org is returned with
            // whatever fields were set before the failure, or empty.
            UserAccountBase org = new UserAccountBase();

            try
            {
                CustomersResource.GetRequest request = directoryService.Customers.Get(customerID);
                Customer c =  request.Execute();
                
                org.Email = c.CustomerDomain;
                org.ExternalID = customerID;
                org.Name = c.PostalAddress?.OrganizationName;
                
                if (string.IsNullOrEmpty(org.Name))
                {
                    // Without a postal organization name, the name is built from the domain, for
                    // example "Organization: example.org".
                    org.Name = "Organization: " + org.Email;
                }

                //seems that the GG api and the BRAVOVIO one have a different country code. 
                //So I need to convert the GG code to the BRAVOVIO order.
                string countryName = VNLocationCollection.GetCountryName(c.PostalAddress?.CountryCode);

                //Find a country that matches the name and use that for the organization.
                if (!string.IsNullOrEmpty(countryName))
                {
                    // The country code is first turned into a country name and then matched by
                    // short name against the session's locations. LocationID is left unset when
                    // either step finds nothing.
                    VNLocation countryObject = _session.Locations.GetByShortName(countryName);

                    if (countryObject != null)
                    {
                        org.LocationID = countryObject.ID;
                    }
                }

                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email + "\nExternal ID: " + org.ExternalID + "\nOrg name: " + org.Name + "\nCountry:" + countryName);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + exc);
            }

            return org;
        }

        /// <summary>
        /// Sets the default domain of the organizatio based on any of the valid domains available in google apps.
        /// </summary>
        private void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                DomainsResource.ListRequest request = directoryService.Domains.List(customerID);
                Domains2 domains = request.Execute();
                
                // Takes the first domain in the list. An empty list throws, which is logged below,
                // and org.Email stays blank, so LinkToOrganization creates nothing.
                org.Email = domains.Domains[0].DomainName;
                MqEventLog.LogInformation("Customer domain from domains:" + org.Email);

            }
            catch (Exception exc)
            {
                MqEventLog.LogError("Error using Google domains:" + exc);
            }

        }

        /// <summary>
        /// Deletes the cached credentials for one integration and then re-runs
        /// ConfigureAuthentication, so the login setting and client ID globals are published again.
        /// </summary>
        public void Reset(int integrationRecID)
        {
            try
            {
                //Deletes the data from file
                ClearCachedSecurity(integrationRecID);

                //Need to reset these variables since they are used by GetToken to see if we already opened an account.
                //Will reconnect to google and reload the data from the credentials file (which was just deleted)
                ConfigureAuthentication();

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Used when re-initializing. Will clear (reset) the GoogleDataStore and AccessTokenResponses in memory.
        /// Calling this method after deleting the authentication cache will allow you to 'reset' google credentials.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID)
        {

            // Finds the data store from the integration's existing auth flow, or makes a new one
            // for that integration ID. It clears the stored token and then drops the flow from
            // AuthResources, so the next session for this integration must authorize again.
            GSuiteDataStore dataStore = null;

            //If we already have a flow for this session then get the resposne to retrieve the token.
            try
            {
                if (ServiceCensusCore.AuthResources.GoogleAppFlowMetadataList != null)
                {
                    Google.Apis.Sample.MVC4.AppFlowMetadata flow = ServiceCensusCore.AuthResources.GetFlowData(integrationRecID);

                    if (flow != null)
                    {
                        // The cast assumes the flow was built with a GSuiteDataStore; any other
                        // store type throws InvalidCastException here, which is logged and skips
                        // the clearing below.
                        dataStore = (GSuiteDataStore)flow.Flow.DataStore;
                    }
                }

                if (dataStore == null)
                {
                    //But things don't work without this
                    dataStore = new GSuiteDataStore(integrationRecID);
                }

                //Clear it from disk
                if (dataStore != null)
                {
                    dataStore.ClearToken();
                }

                // Runs after the token is cleared, so no flow in memory can keep serving the
                // deleted credentials.
                ServiceCensusCore.AuthResources.ClearFlowData(integrationRecID);

                MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID);
                
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

        }
        
        /// <summary>
        /// Builds a file name from the range and a random six-digit number from 100000 to 999999.
        /// For example, 1 and 100 can give "ChromeOSDevices.xml_1-100_482913.xml".
        /// </summary>
        private string GetFileName(int startRange, int EndRange)
        {
            Random rand = new Random();
            return CHROMEBOOK_IMPORT_FILE + "_" + startRange + "-" + EndRange + "_" + rand.Next(100000, 999999) + ".xml";
        }

        /// <summary>
        /// Fetches one page of at most 100 users for the rule's tenant, sorted by given name and
        /// with the full projection. An empty pageToken requests the first page, and null is
        /// returned if the call throws.
        /// </summary>
        private Users GetUsersRequest(string pageToken, ImportRule importRule)
        {
            Users currPage = null;

            //Create users query
            try
            {
                UsersResource.ListRequest request = GoogleSessionDispatcher.Get(importRule.ID).Users.List();
                request.Customer = importRule.TenantID;
                
                request.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.GivenName;
                request.Projection = UsersResource.ListRequest.ProjectionEnum.Full;
                
                // Leaving PageToken unset, rather than setting it to an empty string, makes the
                // API start from the first page.
                if (!string.IsNullOrEmpty(pageToken))
                {
                    request.PageToken = pageToken;
                }

                currPage = request.Execute();
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return currPage;
        }

        /// <summary>
        /// Returns the LostOU text from the rule's configuration record, or an empty string if
        /// reading it throws.
        /// </summary>
        public string LostOU(ImportRule importRule)
        {
            string lostOU = "";
            try
            {
                lostOU = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return lostOU;
        }

        /// <summary>
        /// Pushes an asset's tag, notes, location and allocated user to its ChromeOS device in
        /// Google. This happens only when the asset record exists, matches the GoogleAssets query
        /// and has an integration source that resolves to an import rule. Returns true when the
        /// update call returns a device.
        /// </summary>
        public bool UpdateDevice(AssetBase asset)
        {
            bool result = false;

            MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID);

            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                DtsRecord assetRecord = assetsProject.Records.GetRecord(asset.ID);
                
                if (assetRecord != null)
                {
                    // IntegrationSource holds the configuration item ID; it selects both the
                    // import rule and the directory service used for the update.
                    int integrationSrc = assetRecord.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    VNQuery query = assetsProject.Queries.Get(VNQuery.DefaultQueries.GoogleAssets);
                    //Only deal with Google Devices...Make sure that the source is google...
                    
                    if (assetRecord.InQuery(query))
                    {
                        //Get the properties to send to google
                        ImportRule importRule = ImportRuleCollection.Get(integrationSrc, _session);

                        if (importRule != null)
                        {
                            ChromeOsDevice device = ConvertToDevice(asset, importRule);

                            ChromeosdevicesResource.UpdateRequest request =
                                GoogleSessionDispatcher.Get(integrationSrc).Chromeosdevices.Update(device, importRule.TenantID, device.DeviceId);

                            // Update sends the whole ChromeOsDevice object built by
                            // ConvertToDevice, which sets only the fields listed there.
                            device = request.Execute();

                            if (device != null)
                            {
                                result = true;
                            }
                            else
                            {
                                MqEventLog.LogError("Updating device failed");
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return result;
        }

        /// <summary>
        /// Builds the outgoing device from the asset. DeviceId comes from the asset's ExternalID,
        /// and the asset tag and notes are always copied. Location and user are added only when
        /// they are set, so an unset location or user leaves those properties null.
        /// </summary>
        private ChromeOsDevice ConvertToDevice(AssetBase asset, ImportRule importRule)
        {
            ChromeOsDevice settings = new ChromeOsDevice();

            settings.DeviceId = asset.ExternalID;
            settings.AnnotatedAssetId = asset.AssetTag;
            settings.Notes = asset.Notes;

            VNProject assetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            
            // NO_MATCH_ID marks an unset location, so such assets send no AnnotatedLocation. A
            // location whose choice name converts to an empty string is skipped as well.
            if (asset.Location != MqCenCore.Appraiser.NO_MATCH_ID)
            {
                MqEventLog.LogInformation("Converting location id:" + asset.Location);
                //Get the location conversion
                string resultLocation = assetProject.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location);

                if (!string.IsNullOrEmpty(resultLocation))
                {
                    MqEventLog.LogInformation("Converted location id:" + asset.Location + " to :" + resultLocation);
                    settings.AnnotatedLocation = resultLocation;
                }
            }

            if (asset.AllocatedToPerson != MqCenCore.Appraiser.NO_MATCH_ID)
            {
                MqEventLog.LogInformation("Converting allocated person id:" + asset.AllocatedToPerson);
                
                UserAccount user = _session.UserAccounts.Get(asset.AllocatedToPerson);
                
                //Need to see if we need to map a custom attribute or one of the standard ones:
                string fieldToMap = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.UserFieldToMap);

                VNDBUtils.Field field = null;

                // The rule can name which user field becomes AnnotatedUser, so a custom field can
                // be sent instead of the email address.
                if (!string.IsNullOrEmpty(fieldToMap))
                {
                    field = _session.Projects.GetUsersProject().Fields.GetField(fieldToMap, true);
                }

                //If no field is mapped or it is not found, fall back to the email field
                if (field == null)
                {
                    field = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Email_1);
                }

                // The chosen field's value is passed through MqCenUtils.IfNull before it is sent
                // as AnnotatedUser.
                string newAnnotatedUser = MqCenUtils.IfNull(user.DtsRecUser.GetFieldValue(field));
                
                MqEventLog.LogInformation("Converted allocated person id:" + asset.AllocatedToPerson + " to :" + newAnnotatedUser);
                
                settings.AnnotatedUser = newAnnotatedUser;
            }

            return settings;
        }

        /// <summary>
        /// Executes all actions that are pending. This methods should be called by Vizorlink when performing the google action
        /// /GSuite/ExecutePendingActions
        /// </summary>
        public bool ExecutePendingActions(Controller controller)
        {
            // Runs the pending device actions for every GSuite tenant integration, with a new
            // GoogleDeviceActionExecuter for each rule. The return value is the result of the last
            // rule executed, or false when there are none or an exception stops the loop.
            bool finalResult = false;
            try
            {
               VNProject proj = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                int[] integrationIDs = GetIntegrationIDs(_session);

                //Make sure there's a query for pending commands, then execute them
                foreach (int integrationID in integrationIDs)
                {
                    ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);

                    if (importRule != null)
                    {
                        ServiceCensusCore.GoogleDeviceActionExecuter executer = new ServiceCensusCore.GoogleDeviceActionExecuter(this, _session);
                        // Blocks on the executer's task and then reads the Result flag of the
                        // response it returns, so each integration finishes before the next one
                        // starts.
                        finalResult = executer.ExecutePendingActions(controller, importRule, proj).Result.Result;
                    }
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return finalResult;
        }

        /// <summary>
        /// Returns the IDs of the configuration item records selected by two equality conditions,
        /// Type equal to Tenant and SourceType equal to GSuite.
        /// </summary>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
        {
            VNProject projConfig = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
            VNDBUtils.SQLStatementBuilder sqlBuilder = new VNDBUtils.SQLStatementBuilder();
            sqlBuilder.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ImportRule.ImportEntityType.Tenant);
            sqlBuilder.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GSuite);
            return projConfig.Records.GetIDs(sqlBuilder);

        }


        /// <summary>
        /// This will get a token for the Currently logged user on the Import Rule and save the token into the user token store.
        /// </summary>
        /// <param name="integrationID"></param>
        /// <param name="controller"></param>
        public async Task<StandardResponse> GetToken(int integrationID, Controller controller)
        {
            // The default response is a failure that redirects to NotEnabled.htm, and the caller
            // receives it whenever no GSuite tenant config item resolves from integrationID.
            StandardResponse response = new StandardResponse()
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };
            
            ImportRule googleConfigItem = ImportRuleCollection.GetWithIDOrFirst(integrationID, ImportRule.ImportEntityType.Tenant, ImportRule.SourceSystemType.GSuite, _session);

            if (googleConfigItem != null)
            {
                // The dispatcher's OpenSession runs the credential flow for the resolved item and
                // receives this client; its response replaces the default.
                response = await GoogleSessionDispatcher.OpenSession(googleConfigItem, controller, this);
            }

            return response;
        }

        //https://developers.google.com/admin-sdk/directory/v1/guides/manage-chrome-devices
        //https://developers.google.com/admin-sdk/directory/v1/guides/authorizing#OAuth2Authorizing
        public void DownloadFile()
        {
        }

        /// <summary>
        /// Runs the asset importer's push-to-Google step for the rule's tenant and passes this
        /// client to it. A null rule does nothing, and failures are logged.
        /// </summary>
        public void UpdateDevicesInGoogle(ImportRule importRule)
        {
            try
            {
                if (importRule != null)
                {
                    RecordImporter.GoogleAssetImporter gAssetImporter
                                        = new RecordImporter.GoogleAssetImporter(GoogleSessionDispatcher.Get(importRule.ID), _session, importRule);

                    gAssetImporter.UpdateDevicesInGoogle(this);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }
    }
}
