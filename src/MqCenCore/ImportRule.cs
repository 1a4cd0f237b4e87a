/*
 * Reads integration settings from records of the configuration items project, finds the record for
 * a given type and source, and adds standard fields a project lacks. ImportRule wraps one record
 * and reads each setting from it on every access. TotalProcessed is the exception: it lives only
 * on the object and is counted up by the importers. ImportRuleCollection looks records up by ID,
 * or by a query on type, source and enabled flag. DtsFieldsMgr adds missing definitions and saves
 * the database only when something was added; ConfigurationSetup applies it to the
 * ConfigurationItem fields.
 */
using System.Collections.Generic;
using System.Linq;
using MqCenCore.DtsIdentifiers;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// An integration: a configuration item that says how to import from an outside system.
    /// </summary>
    public class ImportRule
    {
        /// <summary>
        /// Stored as a number in the Type field and matched by GetFirst as an int, so Tenant is 1.
        /// </summary>
        public enum ImportEntityType
        {
            Tenant = 1
        }

        /// <summary>
        /// Stored as a number in the SourceType field; GSuite is 1.
        /// </summary>
        public enum SourceSystemType
        {
            GSuite = 1
        }

        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// Every property below reads from, or writes to, this record.
        /// </summary>
        public DtsRecord DtsRecord { get; }

        /// <summary>
        /// How many items this run of the import has processed.
        /// </summary>
        public int TotalProcessed { get; set; }

        public ImportRule(MqCensusSessionCore session, DtsRecord record)
        {
            _session = session;
            DtsRecord = record;
        }

        public int ID
        {
            // The assets importer stores this value in each asset's IntegrationSource field.
            get { return DtsRecord.ID; }
        }

        public bool Enabled
        {
            // Any value other than Yes, unset included, reads as not enabled.
            get { return DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.Enabled) == YesNo.Values.Yes; }
        }

        public string ClientID
        {
            get { return DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ClientID); }
        }

        public string SecretKey
        {
            get { return DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey); }
        }

        public string TenantID
        {
            get { return DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.TenantID); }
        }

        /// <summary>
        /// The organization the rule is linked to; setting it stores the link.
        /// </summary>
        public OrganizationAccount Organization
        {
            get
            {
                int orgID = DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                // An ID of 0 or less gives null. A positive ID is wrapped without checking that
                // the record exists.
                return orgID > 0 ? new OrganizationAccount(_session, orgID) : null;
            }
            set
            {
                // Starts from the record's own save set, adds the link and updates the record; a
                // null organization stores a null value.
                FieldValueCollection values = DtsRecord.FieldValuesToSave();
                values.Add(ConfigurationItem.DtsFields.Organization, value?.ID);
                DtsRecord.Update(values);
            }
        }
    }

    public static class ImportRuleCollection
    {
        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetRecord(id);
            // Null when no record has that ID.
            return record == null ? null : new ImportRule(session, record);
        }

        /// <summary>
        /// The first enabled rule of that type and source, or null.
        /// </summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            SQLStatementBuilder condition = new SQLStatementBuilder();
            condition.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)type);
            condition.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)source);
            // Only enabled rules are found. When several match, the first ID that GetIDs returns
            // wins.
            condition.AddEqualCondition(ConfigurationItem.DtsFields.Enabled, (int)YesNo.Values.Yes);
            int[] ids = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetIDs(condition);
            return ids.Length == 0 ? null : Get(ids[0], session);
        }

        public static ImportRule GetWithIDOrFirst(int id, ImportRule.ImportEntityType type, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            // A record found by ID is returned even when it is disabled or of another type or
            // source. The query fallback runs only when no record has that ID.
            return Get(id, session) ?? GetFirst(type, source, session);
        }
    }

    /// <summary>
    /// Adds a project's fields where the project does not have them yet.
    /// </summary>
    public class DtsFieldsMgr
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public DtsFieldsMgr(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        public void AddFields(IEnumerable<FieldDefinition> definitions)
        {
            // Count enumerates every definition, so Add runs for each one and each missing field
            // is added. The database is saved once, and only if at least one Add returned true.
            if (definitions.Count(d => _project.Fields.Add(d)) > 0)
            {
                _session.Database.Save();
            }
        }
    }

    public class ConfigurationSetup
    {
        private readonly VNProject _project;

        public ConfigurationSetup(VNProject project)
        {
            _project = project;
        }

        public void Setup_StandardFields(DtsFieldsMgr dtsFieldsMgr)
        {
            // Gives the project every field declared in ConfigurationItem.DtsFields that it lacks.
            dtsFieldsMgr.AddFields(FieldDefinition.All(typeof(ConfigurationItem.DtsFields)));
            MqEventLog.LogInformation("Standard fields set up for project " + _project.TemplateID, MqEventLog.EventLogLevel.VERBOSE);
        }
    }

    public static class ConfigurationItemManager
    {
        public enum Setting
        {
            /// <summary>
            /// The only member, with value 1.
            /// </summary>
            ShowExternalLogonGSuite = 1
        }
    }
}

namespace MqCenCore.DtsIdentifiers
{
    public static class ConfigurationItem
    {
        /// <summary>
        /// The session passes this type to FieldDefinition.All when it opens the configuration
        /// items project, which adds these fields.
        /// </summary>
        public static class DtsFields
        {
            public static readonly FieldDefinition ID = FieldDefinition.RecordID;
            public static readonly FieldDefinition Name = new FieldDefinition(2, "Name", "Name", DataType.TEXT);
            public static readonly FieldDefinition Type = new FieldDefinition(3, "Type", "Type", DataType.LONG);
            public static readonly FieldDefinition SourceType = new FieldDefinition(4, "SourceType", "Source Type", DataType.LONG);
            /// <summary>
            /// Declared BOOL, but ImportRule reads it as a YesNo value and GetFirst compares it
            /// with the number of Yes.
            /// </summary>
            public static readonly FieldDefinition Enabled = new FieldDefinition(5, "Enabled", "Enabled", DataType.BOOL);
            public static readonly FieldDefinition ClientID = new FieldDefinition(6, "ClientID", "Client ID", DataType.TEXT);
            public static readonly FieldDefinition SecretKey = new FieldDefinition(7, "SecretKey", "Secret Key", DataType.TEXT);
            public static readonly FieldDefinition TenantID = new FieldDefinition(8, "TenantID", "Tenant ID", DataType.TEXT);
            public static readonly FieldDefinition Organization = new FieldDefinition(9, "Organization", "Organization", DataType.LONG);
            public static readonly FieldDefinition SyncUsers = new FieldDefinition(10, "SyncUsers", "Sync Users", DataType.BOOL);
            /// <summary>
            /// The assets importer treats 0 or less as no limit on devices processed.
            /// </summary>
            public static readonly FieldDefinition MaximumItems = new FieldDefinition(11, "MaximumItems", "Maximum Items", DataType.LONG);
            public static readonly FieldDefinition LostOU = new FieldDefinition(12, "LostOU", "Lost OU", DataType.TEXT);
            public static readonly FieldDefinition UserFieldToMap = new FieldDefinition(13, "UserFieldToMap", "User Field To Map", DataType.TEXT);
        }
    }
}
