/*
 * Opens the census SQLite database for a session, first creating its schema from an embedded
 * script when the file does not exist yet. It then loads the project list and settings from that
 * database. OpenTrustedSession must succeed before Projects, Settings or any project is used,
 * because they all read through Store. CloseSession disposes the connection and clears Store. The
 * logon info file supplies the user and the database path used to open a session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>A session on the census database, a SQLite file whose schema (Schema.sql) is applied when it is new.</summary>
    public class MqCensusSessionCore
    {
        /// <summary>
        /// Null until OpenTrustedSession opens it, and null again after CloseSession.
        /// </summary>
        public VNDataStore Store { get; private set; }
        public ProjectCollection Projects { get; private set; }
        public SettingCollection Settings { get; private set; }
        public MqCensusSessionCore CenSessionApp => this;
        /// <summary>
        /// Builds a new collection object on each access.
        /// </summary>
        public UserAccountCollection UserAccounts => new UserAccountCollection(this);
        public OrganizationCollection Organizations => new OrganizationCollection(this);
        public LocationCollection Locations => new LocationCollection(this);

        /// <summary>Opens the database and signs on as an existing user of the Users project.</summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            try
            {
                // Checked before opening, because opening a SQLite connection on a missing path
                // creates an empty file.
                bool isNew = !File.Exists(cenSessionFile);
                // Default Timeout gives the number of seconds commands wait.
                SqliteConnection connection = new SqliteConnection("Data Source=" + cenSessionFile + ";Default Timeout=30");
                connection.Open();
                Store = new VNDataStore(connection);
                if (isNew)
                {
                    // The schema script is read from the embedded resource named Schema.sql and
                    // run as one command.
                    using (Stream schema = typeof(MqCensusSessionCore).Assembly.GetManifestResourceStream("Schema.sql"))
                    using (SqliteCommand cmd = Store.Command(new StreamReader(schema).ReadToEnd()))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                // Projects are read once here, so projects added later are not seen by this
                // session.
                Projects = new ProjectCollection(this);
                Settings = new SettingCollection(Store);
                // Signing on means finding a record whose UserName field equals the user in the
                // Users project. A database with no Users project throws here and ends in the
                // catch, which also returns false.
                if (Projects.GetUsersProject().Records.FindFirstWithAnyKey(user, UserAccount.DtsFields.UserName.ID) == null)
                {
                    MqEventLog.LogWarning("OpenTrustedSession: no census user " + user);
                    // The session is closed on every failure path, so Store is null whenever false
                    // is returned.
                    CloseSession();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                CloseSession();
                return false;
            }
        }

        public void CloseSession()
        {
            // A second call does nothing, since Store is already null.
            Store?.Connection.Dispose();
            Store = null;
        }

        /// <summary>
        /// The name lookup ignores case; returns null when no project matches.
        /// </summary>
        public VNProject OpenProject(string name) => Projects.Get(name);

        /// <summary>
        /// Returns the first project with that template in ID order, so Assets, Resources and
        /// AssetsTemp all find the same project.
        /// </summary>
        public VNProject OpenProject(VNProject.ProjTemplate template) => Projects.Get(template);

        /// <summary>
        /// Empty when the appSettings key is absent.
        /// </summary>
        public string PublicURL() => ConfigurationManager.AppSettings["PublicURL"] ?? "";
    }

    public class ProjectCollection : IEnumerable<VNProject>
    {
        readonly List<VNProject> _projects = new List<VNProject>();

        public ProjectCollection(MqCensusSessionCore session)
        {
            // Projects are kept in ID order, which decides which project Get returns when names or
            // templates repeat.
            foreach (System.Data.DataRow row in session.Store.Table(session.Store.Command("SELECT * FROM tblProjects ORDER BY ID")).Rows)
            {
                VNDataRow r = new VNDataRow(row);
                // TemplateID is cast without a check, so an unknown number still gives a project,
                // with a template no enum name matches.
                _projects.Add(new VNProject(session, r.GetL("ID"), r.Get("Name"), (VNProject.ProjTemplate)r.GetL("TemplateID"), r.Get("TableName")));
            }
        }

        public VNProject Get(int id) => _projects.FirstOrDefault(p => p.ID == id);
        public VNProject Get(string name) => _projects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public VNProject Get(VNProject.ProjTemplate template) => _projects.FirstOrDefault(p => p.TemplateID == template);
        public VNProject GetUsersProject() => Get(VNProject.ProjTemplate.Users);

        public IEnumerator<VNProject> GetEnumerator() => _projects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The census settings, a name and a value each in tblSettings.</summary>
    public class SettingCollection
    {
        readonly VNDataStore _store;

        public SettingCollection(VNDataStore store)
        {
            _store = store;
        }

        public string GetSettingValue(ConfigurationItemManager.Setting setting)
        {
            // setting.ToString() gives the enum member's name, which is the key in tblSettings; a
            // missing row gives empty text.
            using (SqliteCommand cmd = _store.Command("SELECT Value FROM tblSettings WHERE Name = @p0", setting.ToString()))
            {
                return cmd.ExecuteScalar().IfNull();
            }
        }

        public YesNo.Values GetSettingValueYN(ConfigurationItemManager.Setting setting)
        {
            string value = GetSettingValue(setting).Trim().ToUpperInvariant();
            // Case and surrounding spaces are ignored. "1", "Y", "YES" and "TRUE" mean YES;
            // anything else, including a missing setting, means NO.
            return value == "1" || value == "Y" || value == "YES" || value == "TRUE" ? YesNo.Values.YES : YesNo.Values.NO;
        }
    }

    public class ConfigurationItemManager
    {
        public enum Setting { EnableForIdentityAuth, AZRE_Enabled, DEF_UI_Language, MyCenConfigurationName, Allow_access_GSuite_IntegrationAPI }
    }

    public class YesNo
    {
        public enum Values { YES = 1, NO = 2 }
    }

    /// <summary>The service logon info file: lines User=, CenSessionFile= (relative to the file's folder) and CenSessionKey=.</summary>
    public class VNLogonInfoFile
    {
        public string User { get; }
        public string CenSessionFile { get; }
        public string CenSessionKey { get; }

        public VNLogonInfoFile(string path)
        {
            // Lines without "=" are skipped. Each line splits at its first "=" with both sides
            // trimmed, so "User = clerk" maps User to "clerk". A repeated key makes ToDictionary
            // throw.
            Dictionary<string, string> values = File.ReadAllLines(path).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // User and CenSessionFile are required; a missing one throws KeyNotFoundException.
            User = values["User"];
            // Path.Combine keeps an absolute CenSessionFile as it is and resolves a relative one
            // against the ini file's folder.
            CenSessionFile = Path.Combine(Path.GetDirectoryName(path), values["CenSessionFile"]);
            // The key is optional and defaults to empty.
            CenSessionKey = values.TryGetValue("CenSessionKey", out string key) ? key : "";
        }

        /// <summary>
        /// The logon file is ServiceLogon.ini in the configured server folder.
        /// </summary>
        public static string GetServiceLogonInfoFile() => Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), "ServiceLogon.ini");
    }
}
