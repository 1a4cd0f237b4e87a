/*
 * Holds the census data file for one session and the collections built over it, and opens each
 * project once, preparing its fields. Every collection keeps the session and goes back through
 * Projects.Get, which calls OpenProject. As a result, the first access to a project adds its
 * missing fields, and for assets a stored query, before any record is read. Settings are read from
 * and written to a table of the database directly. The data file sits in the server folder unless
 * a path is given.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using MqCenCore.DtsIdentifiers;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// The census session: the data file and the projects opened on it.
    /// </summary>
    public class MqCensusSessionCore
    {
        public const string DATA_FILE_NAME = "CensusData.xml";

        /// <summary>
        /// Cache of opened projects, one per template, guarded by a lock on itself.
        /// </summary>
        private readonly Dictionary<VNProject.ProjTemplate, VNProject> _projects = new Dictionary<VNProject.ProjTemplate, VNProject>();

        internal VNDatabase Database { get; }
        public ProjectCollection Projects { get; }
        public SettingCollection Settings { get; }
        public OrganizationCollection Organizations { get; }
        public VNLocationCollection Locations { get; }
        public UserAccountCollection UserAccounts { get; }

        /// <summary>
        /// With no path given, the data file is CensusData.xml in the server folder.
        /// </summary>
        public MqCensusSessionCore() : this(Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), DATA_FILE_NAME))
        {
        }

        public MqCensusSessionCore(string dataFile)
        {
            // The database is created before the collections because Settings takes it directly.
            Database = new VNDatabase(dataFile);
            Projects = new ProjectCollection(this);
            Settings = new SettingCollection(Database);
            Organizations = new OrganizationCollection(this);
            Locations = new VNLocationCollection(this);
            UserAccounts = new UserAccountCollection(this);
        }

        /// <summary>
        /// Opens the project once per session, adding its template's fields where they are missing.
        /// </summary>
        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            // The lock keeps two threads from opening the same template and adding its fields
            // twice.
            lock (_projects)
            {
                if (!_projects.TryGetValue(template, out VNProject project))
                {
                    project = new VNProject(Database, template);
                    // Configuration items and users get their own field sets; any other template
                    // gets the asset fields.
                    Type dtsFields = template == VNProject.ProjTemplate.ConfigurationItems ? typeof(ConfigurationItem.DtsFields)
                                   : template == VNProject.ProjTemplate.Users ? typeof(UserAccount.DtsFields)
                                   : typeof(Asset.DtsFields);
                    // Saves the database only when a field was actually added.
                    new DtsFieldsMgr(this, project).AddFields(FieldDefinition.All(dtsFields));

                    if (template == VNProject.ProjTemplate.Assets)
                    {
                        // The GoogleAssets query matches assets whose IntegrationSource and
                        // ExternalID are both set.
                        SQLStatementBuilder googleAssets = new SQLStatementBuilder();
                        googleAssets.AddCondition_IsNotNull(Asset.DtsFields.IntegrationSource);
                        googleAssets.AddCondition_IsNotNull(Asset.DtsFields.ExternalID);
                        project.Queries.Add(VNQuery.DefaultQueries.GoogleAssets, googleAssets);
                    }

                    // The project is cached only after its fields and query are in place, all
                    // inside the lock.
                    _projects[template] = project;
                }

                return project;
            }
        }
    }

    public class ProjectCollection
    {
        private readonly MqCensusSessionCore _session;

        internal ProjectCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public VNProject Get(VNProject.ProjTemplate template)
        {
            return _session.OpenProject(template);
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.Users);
        }
    }

    /// <summary>
    /// The application's settings, by ID, in the Settings table.
    /// </summary>
    public class SettingCollection
    {
        private readonly VNDatabase _database;
        private readonly DataTable _settings;

        internal SettingCollection(VNDatabase database)
        {
            _database = database;
            // The Settings table has an int ID column and a string Value column.
            _settings = database.GetTable("Settings", new DataColumn("ID", typeof(int)), new DataColumn("Value", typeof(string)));
        }

        public YesNo.Values GetSettingValueYN(int settingID)
        {
            DataRow[] rows = _settings.Select("[ID] = " + settingID);
            // A missing row passes null, and text that is not a number gives 0; either way the
            // result is the YesNo value with number 0.
            return (YesNo.Values)MqCenUtils.IfNullL(rows.Length == 0 ? null : rows[0]["Value"]);
        }

        public void SetSettingValue(int settingID, object value)
        {
            lock (_database.Data)
            {
                DataRow[] rows = _settings.Select("[ID] = " + settingID);
                // Adding a row with just the ID leaves Value unset until the next line fills it.
                DataRow row = rows.Length == 0 ? _settings.Rows.Add(settingID) : rows[0];
                // An enum is stored as its number, so a member worth 2 becomes "2". Invariant
                // culture keeps number formatting the same on every machine.
                row["Value"] = Convert.ToString(value is Enum ? Convert.ToInt32(value) : value, CultureInfo.InvariantCulture);
            }

            // Saves after the lock is released, once per call.
            _database.Save();
        }
    }

    public static class BRAVOVIOInstallationPaths
    {
        /// <summary>
        /// The appSetting ServerFolder, else App_Data under the application's base folder.
        /// </summary>
        public static string ServerFolder()
        {
            string folder = ConfigurationManager.AppSettings["ServerFolder"];
            // A missing or empty ServerFolder setting falls back to App_Data under the
            // application's base directory.
            return string.IsNullOrEmpty(folder) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data") : folder;
        }
    }

    public class VNLocation
    {
        public int ID { get; set; }
        public string ShortName { get; set; }
    }

    /// <summary>
    /// The locations are the choices of the assets' Location field.
    /// </summary>
    public class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;

        internal VNLocationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public VNLocation GetByShortName(string name)
        {
            // The name is looked up among the choices of the assets' Location field.
            int id = _session.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Location).ChoiceValues.GetID(name);
            // An ID of 0 means the name is not a choice, and then null is returned.
            return id == 0 ? null : new VNLocation { ID = id, ShortName = name };
        }

        /// <summary>
        /// The English name of the country with that ISO code, or "" for an unknown code.
        /// </summary>
        public static string GetCountryName(string countryCode)
        {
            try
            {
                // RegionInfo throws ArgumentException for unknown codes. ArgumentNullException
                // derives from it, so a null code also gives "".
                return new RegionInfo(countryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }
}
