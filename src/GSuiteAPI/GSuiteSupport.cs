/*
 * Supports the G Suite integration. GSuiteDataStore keeps each integration's OAuth tokens in its
 * own JSON file. AppFlowMetadata builds the Google authorization flow around that store, taking
 * Google's URLs from the app settings. Two converters turn ChromeOS devices and directory users
 * into field-value collections for the census projects. The device converter can link a device to
 * a census user through the import rule's mapped user field.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Json;
using Google.Apis.Util.Store;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter;

namespace GSuiteAPI
{
    public partial class GSuiteClient
    {
        private MqCensusSessionCore _session;

        /// <summary>The census session the client works in, for callers that do not open the directory service.</summary>
        public MqCensusSessionCore Session { set => _session = value; }
    }

    /// <summary>The OAuth tokens of one G Suite integration, kept in ServerFolder()/GSuite.</summary>
    public class GSuiteDataStore : IDataStore
    {
        /// <summary>
        /// Static, so one lock is shared by every store in the process. Read-modify-write cycles on
        /// different integrations' files are serialized too.
        /// </summary>
        static readonly object _lock = new object();
        readonly string _path;

        public GSuiteDataStore(int integrationRecID)
        {
            // Integration 7, for example, uses ServerFolder()/GSuite/Integration_7.json.
            _path = Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), "GSuite", "Integration_" + integrationRecID + ".json");
        }

        /// <summary>
        /// A missing file reads as an empty dictionary. Read takes no lock itself, so callers hold
        /// _lock around it.
        /// </summary>
        Dictionary<string, string> Read() => File.Exists(_path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path)) : new Dictionary<string, string>();

        /// <summary>
        /// Prefixing the type's full name keeps the same key stored under different types in
        /// separate entries, e.g. "System.String-abc".
        /// </summary>
        static string Key<T>(string key) => typeof(T).FullName + "-" + key;

        /// <summary>
        /// Reads the whole file, applies the change and rewrites the whole file, all under the
        /// lock. The directory is created first so the first write of a new integration succeeds.
        /// The work is synchronous, and an already completed task is returned.
        /// </summary>
        Task Change(System.Action<Dictionary<string, string>> change)
        {
            lock (_lock)
            {
                Dictionary<string, string> values = Read();
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(values));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The value is serialized to a JSON string and then stored as a string inside the outer
        /// JSON dictionary.
        /// </summary>
        public Task StoreAsync<T>(string key, T value) => Change(v => v[Key<T>(key)] = NewtonsoftJsonSerializer.Instance.Serialize(value));

        public Task DeleteAsync<T>(string key) => Change(v => v.Remove(Key<T>(key)));

        public Task<T> GetAsync<T>(string key)
        {
            lock (_lock)
            {
                // A key that is absent gives default(T), which is null for reference types.
                return Task.FromResult(Read().TryGetValue(Key<T>(key), out string value) ? NewtonsoftJsonSerializer.Instance.Deserialize<T>(value) : default(T));
            }
        }

        public Task ClearAsync() => Change(v => v.Clear());

        /// <summary>
        /// Blocks until the file's dictionary is emptied, removing every stored key of this
        /// integration.
        /// </summary>
        public void ClearToken() => ClearAsync().Wait();
    }

    /// <summary>Maps Google's ChromeOS devices to asset fields, and writes them as XML import files.</summary>
    public class GoogleDeviceDataConverter : ExtDataConverter, ICustomDataConverter
    {
        readonly MqCensusSessionCore _session;
        readonly ImportRule _rule;

        public GoogleDeviceDataConverter(VNProject project, MqCensusSessionCore session, ImportRule rule) : base(project)
        {
            _session = session;
            _rule = rule;
        }

        public FieldValueCollection Convert(object item)
        {
            // The item must be a ChromeOsDevice; any other type makes the cast throw.
            ChromeOsDevice device = (ChromeOsDevice)item;
            FieldValueCollection values = new FieldValueCollection(_project);
            values.Add(Asset.DtsFields.ExternalID, device.DeviceId);
            values.Add(Asset.DtsFields.SerialNumber, device.SerialNumber);
            values.Add(Asset.DtsFields.Model, device.Model);
            values.Add(Asset.DtsFields.AssetTag, device.AnnotatedAssetId);
            values.Add(Asset.DtsFields.Organizational_Unit, device.OrgUnitPath);
            values.Add(Asset.DtsFields.Location, device.AnnotatedLocation);
            // The annotated user is looked up in the users' field that the rule maps, else their email.
            if (!string.IsNullOrEmpty(device.AnnotatedUser))
            {
                VNProject users = _session.Projects.GetUsersProject();
                // The rule's UserFieldToMap value names the users' field to search. When that
                // lookup yields null, the users' Email_1 field is used instead.
                Field field = users.Fields.GetField(_rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.UserFieldToMap), true) ?? users.Fields.GetField(UserAccount.DtsFields.Email_1);
                DtsRecord person = users.Records.FindFirstWithAnyKey(device.AnnotatedUser, field.ID);
                // Allocated_To_Person is only set when a census user matches; otherwise the device
                // keeps no person.
                if (person != null) values.Add(Asset.DtsFields.Allocated_To_Person, person.ID);
            }
            return values;
        }
    }

    /// <summary>Maps Google's users to user fields.</summary>
    public class GoogleUserDataConverter : ICustomDataConverter
    {
        readonly VNProject _users;

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule rule, DirectoryService directoryService)
        {
            // The users project is fetched once, when the converter is built. The rule and
            // directory service are not kept.
            _users = session.Projects.GetUsersProject();
        }

        public FieldValueCollection Convert(object item)
        {
            User user = (User)item;
            FieldValueCollection values = new FieldValueCollection(_users);
            values.Add(UserAccount.DtsFields.ExternalID, user.Id);
            values.Add(UserAccount.DtsFields.UserName, user.PrimaryEmail);
            values.Add(UserAccount.DtsFields.Email_1, user.PrimaryEmail);
            // Name may be null, in which case the three name fields are added with null values.
            values.Add(UserAccount.DtsFields.First_Name, user.Name?.GivenName);
            values.Add(UserAccount.DtsFields.Last_Name, user.Name?.FamilyName);
            values.Add(UserAccount.DtsFields.Full_Name, user.Name?.FullName);
            return values;
        }
    }
}

namespace Google.Apis.Sample.MVC4
{
    /// <summary>The OAuth flow of one G Suite integration; Google's URLs come from the app settings.</summary>
    public class AppFlowMetadata : FlowMetadata
    {
        class UrlInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public UrlInitializer(string authorizationServerUrl, string tokenServerUrl, string revokeTokenUrl) : base(authorizationServerUrl, tokenServerUrl, revokeTokenUrl) { }
        }

        public int VZIntegrationRecID { get; }
        public override IAuthorizationCodeFlow Flow { get; }
        /// <summary>
        /// The integration ID travels in the callback route, e.g. "/AuthCallback/IndexAsync/7" for
        /// integration 7.
        /// </summary>
        public override string AuthCallback => "/AuthCallback/IndexAsync/" + VZIntegrationRecID;

        public AppFlowMetadata(string clientID, string secret, int integrationRecID)
        {
            VZIntegrationRecID = integrationRecID;
            var settings = ConfigurationManager.AppSettings;
            // The three Google URLs are read from the app settings keys GoogleAuthUri,
            // GoogleTokenUri and GoogleRevokeUri and passed through UrlInitializer.
            Flow = new GoogleAuthorizationCodeFlow(new UrlInitializer(settings["GoogleAuthUri"], settings["GoogleTokenUri"], settings["GoogleRevokeUri"])
            {
                ClientSecrets = new ClientSecrets { ClientId = clientID, ClientSecret = secret },
                Scopes = new[] { DirectoryService.Scope.AdminDirectoryDeviceChromeos, DirectoryService.Scope.AdminDirectoryUserReadonly, DirectoryService.Scope.AdminDirectoryOrgunit,
                    DirectoryService.Scope.AdminDirectoryCustomerReadonly, DirectoryService.Scope.AdminDirectoryDomainReadonly },
                DataStore = new GSuiteDataStore(integrationRecID)
            });
        }

        /// <summary>The tokens belong to the integration, not to the signed-in user.</summary>
        public override string GetUserId(Controller controller) => "integration" + VZIntegrationRecID;
    }
}
