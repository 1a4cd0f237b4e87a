/*
 * Copies a tenant's ChromeOS devices from the Google Admin SDK Directory API into the assets
 * project, and passes this integration's assets to an executer. Import pages through the device
 * list of the rule's tenant and maps each device to asset field values. It links the annotated
 * user by email, then creates or updates the asset by device ID through
 * UserImportRule.SaveByExternalID. Its item limit is checked against the rule's TotalProcessed,
 * which any other import on the same rule object also adds to. UpdateDevicesInGoogle selects
 * assets whose IntegrationSource equals the rule's ID.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqCenCore.DtsIdentifiers;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Imports a tenant's Chromebooks as assets and hands the assets back to be updated in Google.
    /// </summary>
    public class GoogleAssetImporter
    {
        /// <summary>
        /// Number of devices asked for in each request page.
        /// </summary>
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        private readonly DirectoryService _directoryService;
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;

        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
        }

        /// <summary>
        /// Creates or updates (matched on ExternalID) one asset per device, page by page, until
        /// MaximumItems devices are processed when it is set.
        /// </summary>
        public void Import()
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            // 0 or unset means no limit.
            int maxItems = _importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);
            string pageToken = null;

            do
            {
                // A fresh request is built for each page, always for the rule's TenantID, with the
                // previous page's token.
                ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                request.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
                request.PageToken = pageToken;
                ChromeOsDevices page = request.Execute();

                // A page with no device list is treated as empty.
                foreach (ChromeOsDevice device in page.Chromeosdevices ?? new ChromeOsDevice[0])
                {
                    // Checked before each device and counted against TotalProcessed, which is not
                    // reset here. For example, with a limit of 250 and a count starting at 0,
                    // pages give 100, 100 and then 50 devices before the import returns.
                    if (maxItems > 0 && _importRule.TotalProcessed >= maxItems)
                    {
                        MqEventLog.LogInformation("Exiting the device import because there's a limit of " + maxItems);
                        return;
                    }

                    FieldValueCollection values = assets.FieldValuesToSave();
                    values.Add(Asset.DtsFields.ExternalID, device.DeviceId);
                    values.Add(Asset.DtsFields.AssetTag, device.AnnotatedAssetId);
                    values.Add(Asset.DtsFields.Notes, device.Notes);
                    values.Add(Asset.DtsFields.Location, device.AnnotatedLocation);
                    values.Add(Asset.DtsFields.Organizational_Unit, device.OrgUnitPath);
                    // Null when no user account has the device's annotated email, so the link is
                    // stored empty.
                    values.Add(Asset.DtsFields.AllocatedToPerson, FindUser(device.AnnotatedUser));
                    values.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
                    // Matches on device ID: the first asset with that ExternalID is updated;
                    // otherwise a new asset is added.
                    UserImportRule.SaveByExternalID(assets, Asset.DtsFields.ExternalID, device.DeviceId, values);
                    _importRule.TotalProcessed++;
                }

                // The loop ends when Google returns no next page token.
                pageToken = page.NextPageToken;
            }
            while (!string.IsNullOrEmpty(pageToken));
        }

        /// <summary>
        /// The ID of the user account with that email, or null.
        /// </summary>
        private object FindUser(string email)
        {
            SQLStatementBuilder condition = new SQLStatementBuilder();
            // A device with no annotated user is searched as an empty email.
            condition.AddEqualCondition(UserAccount.DtsFields.Email_1, email ?? "");
            int[] ids = _session.Projects.GetUsersProject().Records.GetIDs(condition);
            // Boxed so the caller can store either an ID or null in the same field value.
            return ids.Length == 0 ? null : (object)ids[0];
        }

        /// <summary>
        /// Hands each asset of this integration to the executer to be updated in Google.
        /// </summary>
        public void UpdateDevicesInGoogle(IExternalEntityActionExecuter executer)
        {
            SQLStatementBuilder condition = new SQLStatementBuilder();
            // Only assets created or updated by this rule are selected.
            condition.AddEqualCondition(Asset.DtsFields.IntegrationSource, _importRule.ID);

            foreach (int id in _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetIDs(condition))
            {
                // Each asset is read fresh from its record before it is handed over.
                executer.UpdateDevice(new Asset(_session, id));
            }
        }
    }
}
