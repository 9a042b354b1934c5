// Stand-in for the Google.Apis.Admin.Directory.directory_v1 client library (not served on NuGet): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using P = Google.Apis.Util.RequestParameterAttribute;
using Q = Google.Apis.Util.RequestParameterType;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public static class Scope
        {
            /// <summary>
            /// Only five scopes are kept here; the real Scope class lists many more.
            /// </summary>
            const string A = "https://www.googleapis.com/auth/admin.directory.";
            public const string AdminDirectoryDeviceChromeos = A + "device.chromeos";
            public const string AdminDirectoryUserReadonly = A + "user.readonly";
            public const string AdminDirectoryOrgunit = A + "orgunit";
            public const string AdminDirectoryCustomerReadonly = A + "customer.readonly";
            public const string AdminDirectoryDomainReadonly = A + "domain.readonly";
        }

        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Orgunits = new OrgunitsResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name => "admin";
        /// <summary>
        /// Read from the GoogleDirectoryBaseUri app setting, so it is null when that setting is
        /// absent; the real DirectoryService uses a fixed Google base URI.
        /// </summary>
        public override string BaseUri => ConfigurationManager.AppSettings["GoogleDirectoryBaseUri"];
        public override string BasePath => "admin/directory/v1/";
        public override IList<string> Features => new string[0];
        public ChromeosdevicesResource Chromeosdevices { get; }
        public OrgunitsResource Orgunits { get; }
        public CustomersResource Customers { get; }
        public DomainsResource Domains { get; }
        public UsersResource Users { get; }
    }

    // Common request: registers every [RequestParameter] property so the Google.Apis builder accepts it.
    public abstract class DirectoryRequest<T> : ClientServiceRequest<T>
    {
        readonly string method, path;
        readonly object body;

        protected DirectoryRequest(IClientService service, string method, string path, object body = null) : base(service)
        {
            this.method = method; this.path = path; this.body = body;
            InitParameters();
        }

        public override string MethodName => path;
        public override string HttpMethod => method;
        public override string RestPath => path;
        protected override object GetBody() => body;

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var pi in GetType().GetProperties())
                foreach (P a in pi.GetCustomAttributes(typeof(P), true))
                    RequestParameters[a.Name] = new Parameter { Name = a.Name, IsRequired = a.Type == Q.Path, ParameterType = a.Type == Q.Path ? "path" : "query" };
        }
    }

    public class ChromeosdevicesResource
    {
        readonly IClientService s;
        public ChromeosdevicesResource(IClientService service) => s = service;
        const string D = "customer/{customerId}/devices/chromeos";

        public ListRequest List(string customerId) => new ListRequest(s, customerId);
        public MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) => new MoveDevicesToOuRequest(s, body, customerId, orgUnitPath);
        public ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId) => new ActionRequest(s, body, customerId, resourceId);
        public UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId) => new UpdateRequest(s, body, customerId, deviceId);

        public class ListRequest : DirectoryRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService s, string customerId) : base(s, "GET", D) => CustomerId = customerId;
            [P("customerId", Q.Path)] public string CustomerId { get; }
            [P("maxResults", Q.Query)] public int? MaxResults { get; set; }
            [P("orderBy", Q.Query)] public OrderByEnum? OrderBy { get; set; }
            [P("projection", Q.Query)] public ProjectionEnum? Projection { get; set; }
            [P("sortOrder", Q.Query)] public SortOrderEnum? SortOrder { get; set; }
            [P("pageToken", Q.Query)] public string PageToken { get; set; }
            /// <summary>
            /// Each enum keeps one value, while the real ones have more, such as a BASIC projection
            /// and DESCENDING sort order.
            /// </summary>
            public enum OrderByEnum { [StringValue("serialNumber")] SerialNumber }
            public enum ProjectionEnum { [StringValue("FULL")] FULL }
            public enum SortOrderEnum { [StringValue("ASCENDING")] ASCENDING }
        }

        public class MoveDevicesToOuRequest : DirectoryRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService s, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
                : base(s, "POST", D + "/moveDevicesToOu", body) { CustomerId = customerId; OrgUnitPath = orgUnitPath; }
            [P("customerId", Q.Path)] public string CustomerId { get; }
            [P("orgUnitPath", Q.Query)] public string OrgUnitPath { get; }
        }

        public class ActionRequest : DirectoryRequest<string>
        {
            public ActionRequest(IClientService s, ChromeOsDeviceAction body, string customerId, string resourceId)
                : base(s, "POST", D + "/{resourceId}/action", body) { CustomerId = customerId; ResourceId = resourceId; }
            [P("customerId", Q.Path)] public string CustomerId { get; }
            [P("resourceId", Q.Path)] public string ResourceId { get; }
        }

        public class UpdateRequest : DirectoryRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService s, ChromeOsDevice body, string customerId, string deviceId)
                : base(s, "PUT", D + "/{deviceId}", body) { CustomerId = customerId; DeviceId = deviceId; }
            [P("customerId", Q.Path)] public string CustomerId { get; }
            [P("deviceId", Q.Path)] public string DeviceId { get; }
        }
    }

    public class OrgunitsResource
    {
        readonly IClientService s;
        public OrgunitsResource(IClientService service) => s = service;
        public ListRequest List(string customerId) => new ListRequest(s, customerId);

        public class ListRequest : DirectoryRequest<OrgUnits>
        {
            public ListRequest(IClientService s, string customerId) : base(s, "GET", "customer/{customerId}/orgunits") => CustomerId = customerId;
            [P("customerId", Q.Path)] public string CustomerId { get; }
            [P("type", Q.Query)] public TypeEnum? Type { get; set; }
            /// <summary>
            /// The real TypeEnum also has other values, such as Children.
            /// </summary>
            public enum TypeEnum { [StringValue("all")] All }
        }
    }

    public class CustomersResource
    {
        readonly IClientService s;
        public CustomersResource(IClientService service) => s = service;
        public GetRequest Get(string customerKey) => new GetRequest(s, customerKey);

        public class GetRequest : DirectoryRequest<Customer>
        {
            public GetRequest(IClientService s, string customerKey) : base(s, "GET", "customers/{customerKey}") => CustomerKey = customerKey;
            [P("customerKey", Q.Path)] public string CustomerKey { get; }
        }
    }

    public class DomainsResource
    {
        readonly IClientService s;
        public DomainsResource(IClientService service) => s = service;
        public ListRequest List(string customer) => new ListRequest(s, customer);

        public class ListRequest : DirectoryRequest<Domains2>
        {
            public ListRequest(IClientService s, string customer) : base(s, "GET", "customer/{customer}/domains") => Customer = customer;
            [P("customer", Q.Path)] public string Customer { get; }
        }
    }

    public class UsersResource
    {
        readonly IClientService s;
        public UsersResource(IClientService service) => s = service;
        public ListRequest List() => new ListRequest(s);

        public class ListRequest : DirectoryRequest<Users>
        {
            public ListRequest(IClientService s) : base(s, "GET", "users") { }
            /// <summary>
            /// The real users list request also takes parameters such as domain and query, which
            /// are absent here.
            /// </summary>
            [P("customer", Q.Query)] public string Customer { get; set; }
            [P("maxResults", Q.Query)] public int? MaxResults { get; set; }
            [P("orderBy", Q.Query)] public OrderByEnum? OrderBy { get; set; }
            [P("projection", Q.Query)] public ProjectionEnum? Projection { get; set; }
            [P("pageToken", Q.Query)] public string PageToken { get; set; }
            /// <summary>
            /// The real enums also have values such as Email and FamilyName ordering and a Basic
            /// projection.
            /// </summary>
            public enum OrderByEnum { [StringValue("givenName")] GivenName }
            public enum ProjectionEnum { [StringValue("full")] Full }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    // JSON names are the camelCase property names unless given.
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public abstract class JsonData { }

    public class ChromeOsDevices : JsonData
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    /// <summary>
    /// Holds only some of the fields the real ChromeOsDevice carries.
    /// </summary>
    public class ChromeOsDevice : JsonData
    {
        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public string BootMode { get; set; }
        public string DeviceId { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
        public string EthernetMacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string Kind { get; set; }
        public string MacAddress { get; set; }
        public string Meid { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OrderNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string OsVersion { get; set; }
        public string PlatformVersion { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        [JsonProperty("lastEnrollmentTime")] public string LastEnrollmentTimeRaw { get; set; }
        [JsonProperty("lastSync")] public string LastSyncRaw { get; set; }
        [JsonProperty("supportEndDate")] public string SupportEndDateRaw { get; set; }
        /// <summary>
        /// These are plain properties left null by deserialization, unlike the real library, where
        /// each is read from and written to its matching Raw string.
        /// </summary>
        [JsonIgnore] public DateTime? LastEnrollmentTime { get; set; }
        [JsonIgnore] public DateTime? LastSync { get; set; }
        [JsonIgnore] public DateTime? SupportEndDate { get; set; }
        public bool? WillAutoRenew { get; set; }
    }

    public class ChromeOsMoveDevicesToOu : JsonData { public IList<string> DeviceIds { get; set; } }

    public class ChromeOsDeviceAction : JsonData
    {
        public string Action { get; set; }
        public string DeprovisionReason { get; set; }
    }

    public class OrgUnits : JsonData { public IList<OrgUnit> OrganizationUnits { get; set; } }

    public class OrgUnit : JsonData
    {
        public string OrgUnitPath { get; set; }
        public string Name { get; set; }
    }

    public class Customer : JsonData
    {
        public string CustomerDomain { get; set; }
        public CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress : JsonData
    {
        public string OrganizationName { get; set; }
        public string CountryCode { get; set; }
    }

    public class Domains2 : JsonData { public IList<Domains> Domains { get; set; } }

    public class Domains : JsonData { public string DomainName { get; set; } }

    public class Users : JsonData
    {
        [JsonProperty("users")] public IList<User> UsersValue { get; set; }
        public string NextPageToken { get; set; }
    }

    /// <summary>
    /// Only a few of the real User properties are present.
    /// </summary>
    public class User : JsonData
    {
        public string Id { get; set; }
        public string PrimaryEmail { get; set; }
        public UserName Name { get; set; }
        public string OrgUnitPath { get; set; }
        public bool? Suspended { get; set; }
        public string ThumbnailPhotoUrl { get; set; }
    }

    public class UserName : JsonData
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string FullName { get; set; }
    }

    /// <summary>
    /// Empty here; the real MobileDevice carries a mobile device's properties.
    /// </summary>
    public class MobileDevice { }
}
