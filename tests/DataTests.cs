/*
 * Exercises the census data layer against a real data file, one per test in its own temporary
 * folder, which is removed on Dispose. Each test writes through one session and then often reads
 * through a fresh MqCensusSessionCore on the same file, so a result can only pass if the data
 * reached the file. The tests cover condition queries on asset records, clearing a field, falling
 * back between tenant import rules, and finding an organization by an email domain.
 */
using System;
using System.IO;
using MqCenCore;
using MqCenCore.DtsIdentifiers;
using VNDBUtils;
using Xunit;

namespace Census.Tests
{
    public class DataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own folder
        /// and data file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "census-" + Guid.NewGuid().ToString("N"));

        public DataTests()
        {
            Directory.CreateDirectory(_folder);
        }

        private string DataFile
        {
            get { return Path.Combine(_folder, MqCensusSessionCore.DATA_FILE_NAME); }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private static int AddAsset(MqCensusSessionCore session, string externalID, string toDo, int integration)
        {
            FieldValueCollection values = new FieldValueCollection();
            values.Add(Asset.DtsFields.ExternalID, externalID);
            values.Add(Asset.DtsFields.ToDoActions, toDo);
            values.Add(Asset.DtsFields.IntegrationSource, integration);
            values.Add(Asset.DtsFields.Location, "Chelsea Office");
            return session.Projects.Get(VNProject.ProjTemplate.Assets).Records.Add(values);
        }

        [Fact]
        public void RecordsAndChoicesSurviveReopeningAndAreFoundByCondition()
        {
            MqCensusSessionCore session = new MqCensusSessionCore(DataFile);
            int pending = AddAsset(session, "dev-1", "reboot", 3);
            AddAsset(session, "dev-2", null, 3);
            AddAsset(session, "dev-3", "disable", 4);

            // This is a second session on the same file, so the records must have been saved, not
            // just kept in the first session.
            VNProject assets = new MqCensusSessionCore(DataFile).Projects.Get(VNProject.ProjTemplate.Assets);
            SQLStatementBuilder condition = new SQLStatementBuilder();
            condition.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
            condition.AddEqualCondition(Asset.DtsFields.IntegrationSource, 3);
            // Only dev-1 matches. dev-2 has no to-do action, and dev-3 has integration source 4,
            // not 3.
            Assert.Equal(new[] { pending }, assets.Records.GetIDs(condition));

            Asset asset = new Asset(new MqCensusSessionCore(DataFile), pending);
            Assert.Equal("dev-1", asset.ExternalID);
            Assert.Equal("reboot", asset.ToDoActions);
            Assert.Equal("Chelsea Office", assets.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location));
            Assert.False(assets.Fields.GetField(Asset.DtsFields.Location).ChoiceValues.ValueExists("Library"));

            FieldValueCollection clear = assets.FieldValuesToSave();
            clear.Add(Asset.DtsFields.ToDoActions, "reenable");
            // Adding "<mqnull>" after "reenable" for the same field is expected to leave the field
            // empty, so afterwards no record matches the IsNotNull condition.
            clear.Add(Asset.DtsFields.ToDoActions, "<mqnull>");
            assets.Records.GetRecord(pending).Update(clear, false);
            Assert.Empty(new MqCensusSessionCore(DataFile).Projects.Get(VNProject.ProjTemplate.Assets).Records.GetIDs(condition));
        }

        [Fact]
        public void RulesFallBackToTheFirstEnabledGSuiteTenant()
        {
            MqCensusSessionCore session = new MqCensusSessionCore(DataFile);
            RecordCollection items = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records;
            int disabled = AddRule(items, YesNo.Values.No);
            int enabled = AddRule(items, YesNo.Values.Yes);

            // An existing ID returns its own rule, even though that rule is disabled.
            Assert.Equal(disabled, ImportRuleCollection.GetWithIDOrFirst(disabled, ImportRule.ImportEntityType.Tenant, ImportRule.SourceSystemType.GSuite, session).ID);
            // ID 999 does not exist, so the expected result is the enabled rule, not the disabled
            // one added before it.
            Assert.Equal(enabled, ImportRuleCollection.GetWithIDOrFirst(999, ImportRule.ImportEntityType.Tenant, ImportRule.SourceSystemType.GSuite, session).ID);
            // SyncUsers was never set on the rule, so it is expected to read as NotSet rather than
            // No.
            Assert.Equal(YesNo.Values.NotSet, ImportRuleCollection.Get(enabled, session).DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.SyncUsers));
        }

        private static int AddRule(RecordCollection items, YesNo.Values enabled)
        {
            FieldValueCollection values = new FieldValueCollection();
            values.Add(ConfigurationItem.DtsFields.Type, (int)ImportRule.ImportEntityType.Tenant);
            values.Add(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GSuite);
            values.Add(ConfigurationItem.DtsFields.Enabled, enabled);
            return items.Add(values);
        }

        [Fact]
        public void AnOrganizationIsFoundByAMembersDomain()
        {
            MqCensusSessionCore session = new MqCensusSessionCore(DataFile);
            int orgID = session.Organizations.Create(new UserAccountBase { Name = "School", Email = "info@school.example", ExternalID = "C01" });
            FieldValueCollection member = new FieldValueCollection();
            member.Add(UserAccount.DtsFields.Email_1, "ann@staff.example");
            member.Add(UserAccount.DtsFields.Organization, orgID);
            session.Projects.GetUsersProject().Records.Add(member);

            // staff.example comes only from a member's Email_1, school.example comes from the
            // organization's own email, and other.example matches nothing.
            Assert.Equal(orgID, session.Organizations.FindFromMemberEmail("info@staff.example").ID);
            Assert.Equal(orgID, session.Organizations.FindFromMemberEmail("bob@school.example").ID);
            Assert.Null(session.Organizations.FindFromMemberEmail("info@other.example"));
            Assert.Equal(orgID, session.Organizations.FindWithExternalID("C01").ID);
        }
    }
}
