using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Something that can carry an asset's changes to the outside system it came from.
    /// </summary>
    public interface IExternalEntityActionExecuter
    {
        bool UpdateDevice(AssetBase asset);
    }

    /// <summary>
    /// The values every imported record gets.
    /// </summary>
    public class ImpRuleDefinition
    {
        private readonly List<KeyValuePair<FieldDefinition, string>> _defaultValues = new List<KeyValuePair<FieldDefinition, string>>();

        public void AddDefaultValue(FieldDefinition field, string value)
        {
            _defaultValues.Add(new KeyValuePair<FieldDefinition, string>(field, value));
        }

        public FieldValueCollection NewValues()
        {
            FieldValueCollection values = new FieldValueCollection();
            _defaultValues.ForEach(d => values.Add(d.Key, d.Value));
            return values;
        }
    }

    /// <summary>
    /// Imports users into the users project: each is created, or updated when its ExternalID is found.
    /// </summary>
    public class UserImportRule
    {
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;

        public ImpRuleDefinition ImpRuleDefinition { get; } = new ImpRuleDefinition();
        public GoogleUserDataConverter CustomConverter { get; set; }

        public UserImportRule(MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
        }

        public void SyncPage(IList<User> users)
        {
            foreach (User user in users ?? new List<User>())
            {
                FieldValueCollection values = ImpRuleDefinition.NewValues();
                CustomConverter.Convert(user, values);
                SaveByExternalID(_session.Projects.GetUsersProject(), UserAccount.DtsFields.ExternalID, user.Id, values);
                _importRule.TotalProcessed++;
            }
        }

        /// <summary>
        /// Updates the record with that external ID, or adds one; returns its ID.
        /// </summary>
        internal static int SaveByExternalID(VNProject project, FieldDefinition externalIDField, string externalID, FieldValueCollection values)
        {
            SQLStatementBuilder condition = new SQLStatementBuilder();
            condition.AddEqualCondition(externalIDField, externalID);
            int[] ids = project.Records.GetIDs(condition);

            if (ids.Length == 0)
            {
                return project.Records.Add(values);
            }

            project.Records.GetRecord(ids[0]).Update(values);
            return ids[0];
        }
    }

    /// <summary>
    /// Turns a Google user into a user account's field values.
    /// </summary>
    public class GoogleUserDataConverter
    {
        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule importRule, DirectoryService directoryService)
        {
        }

        public void Convert(User user, FieldValueCollection values)
        {
            values.Add(UserAccount.DtsFields.ExternalID, user.Id);
            values.Add(UserAccount.DtsFields.Email_1, user.PrimaryEmail);
            values.Add(UserAccount.DtsFields.UserName, user.PrimaryEmail);
            values.Add(UserAccount.DtsFields.FirstName, user.Name?.GivenName);
            values.Add(UserAccount.DtsFields.LastName, user.Name?.FamilyName);
            values.Add(UserAccount.DtsFields.Name, user.Name?.FullName);
        }
    }
}
