/*
 * Models records of the users project, which holds both people and organizations, told apart by
 * the Category field. UserAccount and OrganizationAccount each fetch their record through the
 * session's users project when built. UserAccountBase and ExternalLogonInfo are plain value
 * holders. OrganizationCollection finds an organization by external ID, or by an email domain
 * shared with the organization or one of its people. It also creates organizations with Category
 * set to Organization.
 */
using System;
using System.Data;
using VNDBUtils;

namespace MqCenCore
{
    public class UserAccountBase
    {
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PictureURL { get; set; }
        public string ExternalID { get; set; }
        public int Authentication { get; set; }
        public string[] Groups { get; set; }
        /// <summary>
        /// Create writes this into the account's Location field.
        /// </summary>
        public int LocationID { get; set; }
    }

    /// <summary>
    /// A record of the users project: a person or, by its category, an organization.
    /// </summary>
    public class UserAccount
    {
        /// <summary>
        /// Stored in the Category field; FindWithExternalID, FindFromMemberEmail and Create rely on
        /// Organization being 2.
        /// </summary>
        public enum UserCategory
        {
            Staff = 1,
            Organization = 2
        }

        public enum AuthenticationType
        {
            Standard = 1,
            OAuth2 = 2
        }

        public static class DtsFields
        {
            public static readonly FieldDefinition ID = FieldDefinition.RecordID;
            public static readonly FieldDefinition Name = new FieldDefinition(2, "Name", "Name", DataType.TEXT);
            public static readonly FieldDefinition UserName = new FieldDefinition(3, "UserName", "User Name", DataType.TEXT);
            public static readonly FieldDefinition Email_1 = new FieldDefinition(4, "Email_1", "Email", DataType.TEXT);
            public static readonly FieldDefinition FirstName = new FieldDefinition(5, "FirstName", "First Name", DataType.TEXT);
            public static readonly FieldDefinition LastName = new FieldDefinition(6, "LastName", "Last Name", DataType.TEXT);
            public static readonly FieldDefinition ExternalID = new FieldDefinition(7, "ExternalID", "External ID", DataType.TEXT);
            /// <summary>
            /// For a person, the ID of the organization record it belongs to; FindFromMemberEmail
            /// follows this link.
            /// </summary>
            public static readonly FieldDefinition Organization = new FieldDefinition(8, "Organization", "Organization", DataType.LONG);
            public static readonly FieldDefinition Category = new FieldDefinition(9, "Category", "Category", DataType.LONG);
            public static readonly FieldDefinition Location = new FieldDefinition(10, "Location", "Location", DataType.LONG);
        }

        public int ID { get; }
        public DtsRecord DtsRecUser { get; }

        public UserAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            // GetRecord may return no record for an unknown ID; UserAccountCollection.Get checks
            // for that before constructing.
            DtsRecUser = session.Projects.GetUsersProject().Records.GetRecord(id);
        }
    }

    public class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        internal UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public UserAccount Get(int id)
        {
            // Looks the record up once to return null for an unknown ID, and the constructor
            // fetches it again.
            return _session.Projects.GetUsersProject().Records.GetRecord(id) == null ? null : new UserAccount(_session, id);
        }
    }

    public class UserGroup
    {
        public static class BuiltinGroups
        {
            /// <summary>
            /// A single shared instance, created once for the whole process.
            /// </summary>
            public static readonly UserGroup Employees = new UserGroup("Employees");
        }

        public string Name { get; }

        public UserGroup(string name)
        {
            Name = name;
        }
    }

    public class OrganizationAccount
    {
        public int ID { get; }
        public DtsRecord DtsRec { get; }

        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            DtsRec = session.Projects.GetUsersProject().Records.GetRecord(id);
        }

        public string Name
        {
            // Read from the record on each access, not cached.
            get { return DtsRec.GetFieldValueS(UserAccount.DtsFields.Name); }
        }
    }

    /// <summary>
    /// Organizations are the accounts of the Organization category; their people link to them.
    /// </summary>
    public class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        internal OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public OrganizationAccount FindWithExternalID(string externalID)
        {
            SQLStatementBuilder condition = new SQLStatementBuilder();
            condition.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.UserCategory.Organization);
            condition.AddEqualCondition(UserAccount.DtsFields.ExternalID, externalID);
            int[] ids = _session.Projects.GetUsersProject().Records.GetIDs(condition);
            // Only Organization-category accounts match. When several have that external ID, the
            // first ID that GetIDs returns is used.
            return ids.Length == 0 ? null : new OrganizationAccount(_session, ids[0]);
        }

        /// <summary>
        /// The organization whose own email, or one of whose people's email, has the email's domain.
        /// </summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            // Keeps the '@' in the suffix, so an email at a subdomain does not match an
            // organization on the parent domain. With the '@' the whole domain must match, not
            // just its tail.
            string domain = "@" + email.Substring(email.IndexOf('@') + 1);
            // An empty condition with int.MaxValue as the limit reads every account, but only the
            // four columns the loop needs.
            DataTable accounts = _session.Projects.GetUsersProject().Records.Get(new SQLStatementBuilder(), int.MaxValue,
                UserAccount.DtsFields.ID.Name, UserAccount.DtsFields.Category.Name, UserAccount.DtsFields.Organization.Name, UserAccount.DtsFields.Email_1.Name);

            foreach (DataRow row in accounts.Rows)
            {
                // The domain is compared without regard to case.
                if (VNDataRow.Get(row, UserAccount.DtsFields.Email_1.Name).EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                {
                    // An organization's own row gives its own ID; a person's row gives the
                    // organization it links to.
                    int orgID = VNDataRow.GetL(row, UserAccount.DtsFields.Category.Name) == (int)UserAccount.UserCategory.Organization
                        ? VNDataRow.GetL(row, UserAccount.DtsFields.ID.Name)
                        : VNDataRow.GetL(row, UserAccount.DtsFields.Organization.Name);

                    // A matching person with no linked organization reads 0 and is skipped, and
                    // the search goes on in row order.
                    if (orgID > 0)
                    {
                        return new OrganizationAccount(_session, orgID);
                    }
                }
            }

            return null;
        }

        public int Create(UserAccountBase organization)
        {
            FieldValueCollection values = new FieldValueCollection();
            // Setting the category is what makes FindWithExternalID and FindFromMemberEmail see
            // this record as an organization.
            values.Add(UserAccount.DtsFields.Category, (int)UserAccount.UserCategory.Organization);
            values.Add(UserAccount.DtsFields.Name, organization.Name);
            values.Add(UserAccount.DtsFields.Email_1, organization.Email);
            values.Add(UserAccount.DtsFields.ExternalID, organization.ExternalID);
            values.Add(UserAccount.DtsFields.Location, organization.LocationID);
            // Returns the ID of the newly added record.
            return _session.Projects.GetUsersProject().Records.Add(values);
        }
    }

    public class ExternalLogonInfo
    {
        public string UserName { get; set; }
        /// <summary>
        /// Created with the object, so it is never null and callers fill its properties in place.
        /// </summary>
        public UserAccountBase UserAccount { get; } = new UserAccountBase();
    }
}
