using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util;
using MqCenCore;
using VNDBUtils;
using Google.Apis.Services;
using Google.Apis.Sample.MVC4;
using MqUtilsNET;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using GSuiteAPI;
using ServiceCensusCore.RequestResponseEntities;
using RecordImporter;
using Newtonsoft.Json;

namespace ServiceCensusCore
{
    // See https://developers.google.com/admin-sdk/directory/v1/reference/chromeosdevices/action
    public partial class GoogleDeviceActionExecuter
    {
        private GSuiteAPI.GSuiteClient _gClient;

        // Device states
        private enum GoogleDeviceAction
        { 
            different_model_replacement,
            retiring_device,
            same_model_replacement,
            upgrade_transfer,
            disable,
            reenable
        };

        // Type of action to issue
        private enum CommandType
        { 
            COMMAND_TYPE_UNSPECIFIED,   //The command type is unspecified (this will be treated as an error).
            REBOOT,     //The device will reboot.
            TAKE_A_SCREENSHOT,  //The device will take a screenshot of kiosk content.
            SET_VOLUME, //The device will change the volume.
            WIPE_USERS, //The device will wipe all users.
            REMOTE_POWERWASH    /*  Perform a remote powerwash on the device. This will cause the device to
                reboot and delete all the local state on the device. On reboot, the
                device will enter the same state as when it was first removed from the factory.
                This can be used to free the device to be used for a new purpose. */
        }

        // The deprovision action is special and could be run as a device state.
        // However, it also requires a reason. 
        private const string DEPROVISION = "deprovision";

        public GoogleDeviceActionExecuter(GSuiteAPI.GSuiteClient gClient, MqCensusSessionCore session)
        {
            _gClient = gClient;
            _session = session;
        }

        /// <summary>
        /// Executes all pending actions for the assets in censusProj. 
        /// </summary>
        /// Pending actions are in the field ToDoActions in the asset record. They are JSON array or a simple string.
        /// <param name="controller">Mvc controller needed by Google API</param>
        /// <param name="importRule">Google auth data</param>
        /// <param name="assetsProj">DtsProject containing the assets</param>
        /// <returns></returns>
        public async Task<StandardResponse> ExecutePendingActions(Controller controller, ImportRule importRule, VNProject assetsProj)
        {
            // The default reports failure and points to the not-enabled page; it is returned
            // unchanged when no asset has a pending action or an exception is thrown.
            StandardResponse authResult = new StandardResponse
            {
                Result = false,
                Redirect = "/connect/GSuite/NotEnabled.htm",
                Message = "Problems synchronizing devices. See event log for more information."
            };
            // Result of the last Execute call only; the method's return value reflects the session
            // outcome, not the actions.
            bool run = false;

            try
            {
                // Always false here, so the session is opened once per call, before the loop, and
                // only when there is work to do.
                bool sessionOpen = false;
                // One collection is shared by every asset in the loop, so a value added for one
                // asset stays in it for the next ones.
                FieldValueCollection fldsToSave = assetsProj.FieldValuesToSave();
                // Reset ToDoActions, so that actions are not run infinitely
                fldsToSave.Add(Asset.DtsFields.ToDoActions, VNProject.NULL_VALUE);

                // Per rule there can be multiple pending actions.                               
                List<AssetBase> assets = GetAssetsWithPendingAction(assetsProj, importRule.ID);

                // GetAssetsWithPendingAction returns null, not an empty list, when nothing is
                // pending.
                if (assets != null && assets.Count > 0)
                {
                    // Open session with Google if not opened already
                    if (!sessionOpen)
                    {
                        authResult = await _gClient.GoogleSessionDispatcher.OpenSession(importRule, controller, _gClient);
                        sessionOpen = authResult.Result;
                    }

                    if (sessionOpen)
                    {
                        int i = 0;
                        foreach (var asset in assets)
                        {
                            run = Execute(asset.ExternalID, importRule, asset.ToDoActions, fldsToSave);

                            // Update the assets that have an action that ran succesfully
                            if (run)
                            {
                                assetsProj.Records.GetRecord(asset.ID).Update(fldsToSave, false);
                            }
                            else
                            {
                                // No need to update these other fields
                                fldsToSave.Add(Asset.DtsFields.ActivityLog, "");
                            }

                            // Progress is logged on the first asset and then every 100, e.g. 1,
                            // 100, 200, to keep the log short on large batches.
                            i++;
                            if (i == 1 || (i % 100) == 0)
                            {
                                MqEventLog.LogInformation("Already executed pending actions on " + i + " assets out of a total of " + assets.Count);
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("Could not open a session with Google");
                    }
                }
            }
            catch (Exception ex)
            {
                // Always log detailed error but let process continue. Do not wait.
                MqEventLog.LogError(ex);
            }

            return authResult;
        }

        /// <summary>
        /// Get a list of assets with pending actions to run
        /// </summary>
        /// <param name="assetsProj"></param>
        /// <param name="integrationRecID"></param>
        /// <returns></returns>
        public List<AssetBase> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID)
        {
            List<AssetBase> assets = null;
            SQLStatementBuilder sqlWhere = new SQLStatementBuilder();

            // Only assets that have a pending action
            sqlWhere.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);

            sqlWhere.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            // At most 1000 records are read per call, so larger backlogs are worked through over
            // several cycles.
            DataTable dtRecs = assetsProj.Records.Get(sqlWhere, 1000,
                                                Asset.DtsFields.ID.Name,
                                                Asset.DtsFields.ExternalID.Name,
                                                Asset.DtsFields.ToDoActions.Name);
            if (dtRecs != null && dtRecs.Rows.Count > 0)
            {
                assets = new List<AssetBase>();

                foreach (DataRow row in dtRecs.Rows)
                {
                    VNDataRow vnRow = new VNDataRow(row);
                    AssetBase asset = new AssetBase();
                    asset.ID = vnRow.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = vnRow.Get(Asset.DtsFields.ExternalID.Name);
                    asset.ToDoActions = vnRow.Get(Asset.DtsFields.ToDoActions.Name);
                    assets.Add(asset);
                }

                // The 1000 here must be kept equal to the limit passed to Records.Get above.
                MqEventLog.LogInformation("Number of devices to process now with pending action (max of per cycle" + 1000 + "): " + assets.Count);
            }

            return assets;
        }

        /// <summary>
        /// Sends a plain state action (disable or reenable) by its enum name; an empty response
        /// string is taken as success and any exception is logged and reported as false.
        /// </summary>
        private bool ExecuteSimpleAction(string deviceID, GoogleDeviceAction action, ImportRule importRule)
        {
            bool successful = false;

            MqEventLog.LogInformation("Executing the action " + action + " on device:" + deviceID, MqEventLog.EventLogLevel.VERBOSE);

            try
            {
                ChromeOsDeviceAction deviceAction = new ChromeOsDeviceAction();
                deviceAction.Action = action.ToString();

                // Get returns null when no session was opened for this rule, which makes this line
                // throw and the action count as failed.
                var request = _gClient.GoogleSessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(deviceAction, importRule.TenantID, deviceID);
                string sResult = request.Execute();

                if (string.IsNullOrEmpty(sResult))
                {
                    // This message says disabled even when the action is reenable.
                    MqEventLog.LogInformation("Device:" + deviceID + " was disabled in Google.");
                    successful = true;
                }
                else
                {
                    MqEventLog.LogError("Error executing the action " + action + " on device:" + deviceID + ":\n" + sResult);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return successful;
        }

        /// <summary>
        /// Deprovisons a given device. It makes it available to be enrolled by other organizations.
        /// </summary>
        /// <param name="deviceID">Google device id</param>
        /// <param name="action">Reason to deprovision</param>
        /// <param name="importRule">Google auth data</param>
        /// <returns></returns>
        private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, ImportRule importRule)
        {
            bool successful = false;

            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID + " reason:" + action, MqEventLog.EventLogLevel.VERBOSE);

                try
                {
                    ChromeOsDeviceAction deviceAction = new ChromeOsDeviceAction();
                    deviceAction.Action = DEPROVISION;
                    deviceAction.DeprovisionReason = action.ToString();

                    var request = _gClient.GoogleSessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(deviceAction, importRule.TenantID, deviceID);
                    // Make the request and check that it is successful
                    string sResult = request.Execute();

                    if (string.IsNullOrEmpty(sResult))
                    {
                        MqEventLog.LogInformation("Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
                        successful = true;
                    }
                    else
                    {
                        MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + sResult);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex, "Device:" + deviceID + " was NOT deprovisioned in Google. Reason was:" + action);
                }
            }

            return successful;
        }

        /// <summary>
        /// Accepts either a numeric Asset.Action value or its name, compared case-insensitively, or
        /// a JSON array of them, which succeeds only when each of them runs; an unknown name throws
        /// inside Enum.Parse and is logged, returning false.
        /// </summary>
        public bool Execute(string deviceID, ImportRule importRule, string actionNameOrID, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            Asset.Action action;
            bool run = false;

            try
            {
                if (actionNameOrID.TrimStart().StartsWith("["))
                {
                    run = true;
                    foreach (string actionInList in JsonConvert.DeserializeObject<string[]>(actionNameOrID))
                    {
                        run &= Execute(deviceID, importRule, actionInList, fieldsToUpdateAfterExecute);
                    }
                    return run;
                }

                // A non-numeric string is expected to give 0 here, which routes it to the name
                // parser below.
                int actionID = MqCenUtils.IfNullL(actionNameOrID);

                if (actionID == 0)
                {
                    action = (Asset.Action)Enum.Parse(typeof(Asset.Action), actionNameOrID, true);
                }
                else
                {
                    // Any number is cast without a range check; a value with no matching case
                    // falls through to the default branch and is not run.
                    action = (Asset.Action)actionID;
                }
                run = Execute(deviceID, importRule, action, fieldsToUpdateAfterExecute);
            }

            catch (Exception ex)
            {
                MqEventLog.LogInformation("Cannot execute action " + actionNameOrID + " on or device:" + deviceID, MqEventLog.EventLogLevel.VERBOSE);
                MqEventLog.LogError(ex);
            }

            return run;
        }

        /// <summary>
        /// Maps each asset action to the matching Google call; only a successful call adds an
        /// ActivityLog entry to fieldsToUpdateAfterExecute.
        /// </summary>
        public bool Execute(string deviceID, ImportRule importRule, Asset.Action action, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool run = false;

            switch (action)
            {
                case Asset.Action.deprovision_different_model_replacement:
                    run = DeprovisionDevice(deviceID, GoogleDeviceAction.different_model_replacement, importRule);
                    break;

                case Asset.Action.deprovision_retiring_device:
                    run = DeprovisionDevice(deviceID, GoogleDeviceAction.retiring_device, importRule);
                    break;

                case Asset.Action.deprovision_same_model_replacement:
                    run = DeprovisionDevice(deviceID, GoogleDeviceAction.same_model_replacement, importRule);
                    break;

                case Asset.Action.deprovision_upgrade_transfer:
                    run = DeprovisionDevice(deviceID, GoogleDeviceAction.upgrade_transfer, importRule);
                    break;

                case Asset.Action.disable:
                    run = ExecuteSimpleAction(deviceID, GoogleDeviceAction.disable, importRule);
                    break;

                case Asset.Action.reenable:
                    run = ExecuteSimpleAction(deviceID, GoogleDeviceAction.reenable, importRule);
                    break;

                // reset is carried out as a remote powerwash, which returns the device to factory
                // state.
                case Asset.Action.reset:
                    run = IssueCommand(deviceID, CommandType.REMOTE_POWERWASH, importRule);
                    break;

                case Asset.Action.reboot:
                    run = IssueCommand(deviceID, CommandType.REBOOT, importRule);
                    break;

                default:
                    MqEventLog.LogInformation("Could not find a valid action to execute for device:" + deviceID +
                                              ". Action specified was:" + action);
                    break;
            }
            if (run)
            {
                fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ActivityLog,
                    "The action " + action + " was executed successfully on " +
                    DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT));
            }
            return run;
        }

        /// <summary>
        /// Issues a device command through the customer devices endpoint; any non-null response
        /// counts as success, because the command runs later on the device.
        /// </summary>
        private bool IssueCommand(string deviceID, CommandType command, ImportRule importRule)
        {
            bool successful = false;

            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID, MqEventLog.EventLogLevel.VERBOSE);

                try
                {
                    DirectoryChromeosdevicesIssueCommandRequest cmdRequest = new DirectoryChromeosdevicesIssueCommandRequest();
                    cmdRequest.CommandType = command.ToString();

                    var request = _gClient.GoogleSessionDispatcher.Get(importRule.ID).Customer.Devices.Chromeos.IssueCommand(cmdRequest, importRule.TenantID, deviceID);
                    // Make the request and check that it is successful
                    DirectoryChromeosdevicesIssueCommandResponse response = request.Execute();

                    if (response != null)
                    {
                        MqEventLog.LogInformation("The device:" + deviceID + " was sent a command:" + command + ". Google returned a command id:" + response.CommandId);
                        successful = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error, no valid response from Google to the command " + command + " sent to the device: " + deviceID);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }

            return successful;
        }
    }
}
