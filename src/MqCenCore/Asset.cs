/*
 * Reads one record of the assets project into a plain asset object, and defines the assets
 * project's fields by number, name, label and type. The DtsFields definitions are added to the
 * assets project when the session first opens it, and the importer writes device values into them.
 * The Asset constructor reads some of them back through the session's project lookup. AssetBase
 * holds just the values and is the type the executer interface takes.
 */
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// Plain value holder with no link to a record; Asset fills it from one.
    /// </summary>
    public class AssetBase
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string ToDoActions { get; set; }
        public string AssetTag { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// ID of a choice of the assets' Location field, read as a number by GetFieldValueL.
        /// </summary>
        public int Location { get; set; }
        /// <summary>
        /// ID of a users-project record; the importer sets it from the device's annotated user's
        /// email.
        /// </summary>
        public int AllocatedToPerson { get; set; }
    }

    /// <summary>
    /// An asset read from its record in the assets project.
    /// </summary>
    public class Asset : AssetBase
    {
        /// <summary>
        /// Actions that can be asked of an asset's device through its ToDoActions field.
        /// </summary>
        public enum Action
        {
            /// <summary>
            /// The first member is pinned to 1, so the rest count up from it:
            /// deprovision_retiring_device is 2 and reboot is 8.
            /// </summary>
            deprovision_different_model_replacement = 1,
            deprovision_retiring_device,
            deprovision_same_model_replacement,
            deprovision_upgrade_transfer,
            disable,
            reenable,
            reset,
            reboot
        }

        /// <summary>
        /// Passed as a type to FieldDefinition.All when the session opens the assets project, so
        /// each field here is added to that project if it is missing. The constructor below reads
        /// only some of them back.
        /// </summary>
        public static class DtsFields
        {
            public static readonly FieldDefinition ID = FieldDefinition.RecordID;
            public static readonly FieldDefinition ExternalID = new FieldDefinition(2, "ExternalID", "External ID", DataType.TEXT);
            public static readonly FieldDefinition ToDoActions = new FieldDefinition(3, "ToDoActions", "To Do Actions", DataType.TEXT);
            public static readonly FieldDefinition ActivityLog = new FieldDefinition(4, "ActivityLog", "Activity Log", DataType.TEXT);
            /// <summary>
            /// Holds the ID of the import rule that created the asset; UpdateDevicesInGoogle and
            /// the session's GoogleAssets query select on it.
            /// </summary>
            public static readonly FieldDefinition IntegrationSource = new FieldDefinition(5, "IntegrationSource", "Integration Source", DataType.LONG);
            /// <summary>
            /// A choice field; the importer writes the device's organizational unit path into it.
            /// </summary>
            public static readonly FieldDefinition Organizational_Unit = new FieldDefinition(6, "Organizational_Unit", "Organizational Unit", DataType.CHOICE);
            public static readonly FieldDefinition Location = new FieldDefinition(7, "Location", "Location", DataType.CHOICE);
            public static readonly FieldDefinition Asset_Class_ID = new FieldDefinition(8, "Asset_Class_ID", "Asset Class", DataType.LONG);
            public static readonly FieldDefinition AssetTag = new FieldDefinition(9, "AssetTag", "Asset Tag", DataType.TEXT);
            public static readonly FieldDefinition Notes = new FieldDefinition(10, "Notes", "Notes", DataType.TEXT);
            public static readonly FieldDefinition AllocatedToPerson = new FieldDefinition(11, "AllocatedToPerson", "Allocated To", DataType.LONG);
        }

        /// <summary>
        /// Kept so callers can read or update fields the constructor does not copy.
        /// </summary>
        public DtsRecord DtsRecAsset { get; }

        public Asset(MqCensusSessionCore session, int id)
        {
            // Going through Projects.Get opens the project first, so the fields read below exist.
            // The record is fetched before the fields are read from it.
            DtsRecAsset = session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(id);
            ID = id;
            ExternalID = DtsRecAsset.GetFieldValueS(DtsFields.ExternalID);
            ToDoActions = DtsRecAsset.GetFieldValueS(DtsFields.ToDoActions);
            AssetTag = DtsRecAsset.GetFieldValueS(DtsFields.AssetTag);
            Notes = DtsRecAsset.GetFieldValueS(DtsFields.Notes);
            Location = DtsRecAsset.GetFieldValueL(DtsFields.Location);
            AllocatedToPerson = DtsRecAsset.GetFieldValueL(DtsFields.AllocatedToPerson);
        }
    }
}
