/*
 * Connects the asset system to the Google Admin SDK Directory API through an OAuth authorization
 * obtained with an MVC controller. It then pages through Chrome OS devices and users, writing each
 * device page to an XML import file and passing each user page to an import rule.
 * OpenDirectoryService must succeed first: it loads the integration's import rule, builds the
 * DirectoryService, sets the customer ID and finds or creates the matching organization, all kept
 * in instance fields that the sync, update, move, disable and deprovision methods read.
 * ConfigureAuthentication stores the integration's client ID in a global variable, and
 * IsValidToken uses that value as the expected audience when GetLogonInfo turns a Google ID token
 * into logon details. Most public methods catch and log their own exceptions and report failure
 * through a false, null or default result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IdentityModel.Tokens;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Sample.MVC4;
using Google.Apis.Http;
using Google.Apis.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft.IdentityModel;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.Cookies;
using Microsoft.IdentityModel.Logging;
using Payload = Google.Apis.Auth.GoogleJsonWebSignature.Payload;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;
using Entities;
using RecordImporter;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;


namespace GSuiteAPI
{
  public partial class GSuiteClient
  {

    //Global variable names, make sure to prepend module
    public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
    public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

    /// <summary>
    /// Relative folder under the server folder where converted device pages are written; Init
    /// combines the two into _importFilePath.
    /// </summary>
    private const string IMPORT_FOLDER_CHROMEBOOKS = @"Import\ExternalData\ChromeOsDevices";
    /// <summary>
    /// Base name for device page files; GetFileName appends the device range and a random number to
    /// it.
    /// </summary>
    private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";

    /// <summary>
    /// Page size for both the Chrome OS device list and the user list, so 120 devices arrive as
    /// pages of 50, 50 and 20.
    /// </summary>
    private const int MAX_RESULTS_PER_QUERY_PAGE = 50;

    /// <summary>
    /// Query-string key that GetLogonInfo(HttpRequestBase) reads the Google ID token from.
    /// </summary>
    private const string QRY_STR_TOKEN = "id_token";

    // Google enums: https://developers.google.com/resources/api-libraries/documentation/admin/directory_v1/csharp/latest/classGoogle_1_1Apis_1_1Admin_1_1Directory_1_1directory__v1_1_1Data_1_1ChromeOsDeviceAction.html
    private const string ACTION_DEPROVISION = "deprovision";
    /// <summary>
    /// Action strings sent in ChromeOsDeviceAction.Action: DisableDevice sends ACTION_DISABLE and
    /// DeprovisionDevice sends ACTION_DEPROVISION.
    /// </summary>
    private const string ACTION_DISABLE = "disable";

    public enum DeprovisioningReason
    {
      different_model_replacement,
      retiring_device,
      same_model_replacement,
      upgrade_transfer,
    }

    /// <summary>
    /// Passed as ApplicationName when OpenDirectoryService builds the DirectoryService.
    /// </summary>
    const string ApplicationName = "BRAVOVIO";

    /// <summary>
    /// Set only through Init, after OpenDirectoryService has obtained a credential; the device,
    /// user, OU, move, action and update requests all read it.
    /// </summary>
    private DirectoryService _directoryService;
    /// <summary>
    /// Google customer ID, taken from the import rule's TenantID; passed as the customer argument
    /// on every list, move, action and update request.
    /// </summary>
    private string _customerID;
    private string _secretAPIkey;
    private string _importFilePath;
    /// <summary>
    /// Integration record loaded by OpenDirectoryService. It supplies configuration values such as
    /// the user sync flag, the lost OU and the user field to map, and its ID tags imported devices
    /// and users.
    /// </summary>
    private ImportRule _importRule;
    /// <summary>
    /// Organization linked to the Google customer, either found by external ID or set by
    /// LinkToOrganization; SyncUsers reads its ID as the default organization for imported users.
    /// </summary>
    private UserAccount _organization;

    /// <summary>
    /// For UAT testing, flag can be set to do a run through without updating the database.
    /// </summary>
    public bool Simulation;

    /// <summary>
    /// Creates an empty client; no Directory API call works until OpenDirectoryService has
    /// succeeded on this instance.
    /// </summary>
    public GSuiteClient()
    {
    } // constructor

    /// <summary>
    /// Called by OpenDirectoryService once a credential exists. It stores the customer ID, secret
    /// and service, and derives the absolute folder for device import files.
    /// </summary>
    private void Init(string customerID, string secretAPIkey, DirectoryService directoryService)
    {
      MqEventLog.LogInformation("GSuiteClient.Init, for customer ID:" + customerID);

      _customerID = customerID;
      _secretAPIkey = secretAPIkey;
      _directoryService = directoryService;

      _importFilePath = System.IO.Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), IMPORT_FOLDER_CHROMEBOOKS);

    } // Init

    private async Task<IList<MobileDevice>> GetMobileDevices()
    {
      return null;
   
    } // GetMobileDevices

    private void GetChromeOSDevicesForImport(VNProject assetProject)
    {
      try
      {
        // Pagination documentation: https://developers.google.com/admin-sdk/directory/v1/guides/pagination
        // Example of paginated lists: https://stackoverflow.com/questions/37799721/google-analytics-api-incrementing-start-index-to-make-more-than-10000-requests?rq=1

        GoogleDeviceDataConverter converter = new GoogleDeviceDataConverter(assetProject, assetProject.Session, _importRule);

        // When Simulation is true, nothing is fetched, written or logged, and the method returns
        // at once.
        if (!Simulation)
        {
          // Running count of devices already written; it supplies the 1-based range in each file
          // name and the final total in the log.
          int listRangeStart = 0;

          if (_directoryService != null)
          {
            MqEventLog.LogInformation("Getting list for customer ID:" + _customerID);

            // Create the request to pass to the server.  
            // This demo request retrieves all of the devices in batches of MAX_RESULTS_PER_QUERY_PAGE.
            ChromeosdevicesResource.ListRequest getRequest = _directoryService.Chromeosdevices.List(_customerID);
            // Devices are sorted by serial number in ascending order with the FULL projection, so
            // each page carries every device field and pages follow a stable order across page
            // tokens.
            getRequest.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
            getRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            getRequest.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
            getRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

            // Fetches the first page; later pages reuse this same request object with only
            // PageToken changed.
            ChromeOsDevices devices = getRequest.Execute();
            int queryPageCount = 1;
            // Iterate through each page of the list and process the response.
            if (devices != null)
            {
              // The loop ends when a page has no device list or when there is no next page token,
              // which sets devices to null.
              while (devices?.Chromeosdevices != null)
              {
                // Each page gets its own file whose name carries that page's 1-based device range:
                // a first page of 50 gives 1-50, and a second page of 37 gives 51-87.
                ExtDataConversionParams convParameters = new ExtDataConversionParams()
                {
                  AdditionalFields = new[] {
                    Asset.DtsFields.Manufacturer.Name,
                    Asset.DtsFields.IntegrationSource.Name
                  },
                  OutputFolderPath = _importFilePath,
                  OutputFileName = GetFileName(listRangeStart + 1, listRangeStart + devices.Chromeosdevices.Count)
                };

                FieldValueCollection additionalFields = new FieldValueCollection(assetProject);
                // Every device row on the page is tagged with the integration record ID, which
                // GetDevicesPendingAction later filters on.
                additionalFields.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);

                // The converter is set as its own custom converter before each page is converted.
                converter.CustomConverter = converter;
                converter.ConvertToXML<ChromeOsDevice>(devices.Chromeosdevices, convParameters, additionalFields);

                // The running total is advanced only after the page file is written, so the next
                // file name starts one past this page's end.
                listRangeStart += devices.Chromeosdevices.Count;

                MqEventLog.LogInformation("Getting " + devices.Chromeosdevices.Count + " in one query page " + queryPageCount + ". from a running total of " + listRangeStart + " devices, for customer ID:" + _customerID);

                // Navigate to the next page.
                if (!string.IsNullOrEmpty(devices.NextPageToken))
                {
                  // Reuses the same request with the next token, keeping the filter, order and
                  // page size unchanged.
                  getRequest.PageToken = devices.NextPageToken;
                  devices = getRequest.Execute();
                  queryPageCount++;
                }
                else
                {
                  devices = null;
                }
              } // end while another page of devices found
            } // If we got any devices back.
          } // If the service isn't null

          MqEventLog.LogInformation("GSuiteClient.GetChromeOsDevices, Got list for customer ID:" + _customerID + ", total items: " + listRangeStart);
        }
      }
      catch (Exception exp)
      {
        // An exception on any page stops the loop, and files written for earlier pages stay in the
        // folder.
        MqEventLog.LogError(exp);
      }

    } // GetChromeOSDevicesForImport

    /// <summary>
    /// Returns a hard-coded list of six ChromeOsDevice objects with fixed IDs, MAC addresses, OU
    /// paths, dates and support end dates.
    /// </summary>
    private IList<ChromeOsDevice> GetChromeOsDevices_Sim()
    {
      IList<ChromeOsDevice> devices = new List<ChromeOsDevice>();
      ChromeOsDevice device;

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3455";
      device.AnnotatedLocation = @"USA \ New York \ West Campus";
      device.AnnotatedUser = "jdoe@yourcompany";
      device.BootMode = "Verified";
      device.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
      device.ETag = @"&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;"; 
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
      device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
      device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/3/2019");
      device.MacAddress = "d8f2ca758596";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 1, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Staff";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "0WQF91BM500339D";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3457";
      device.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
      device.AnnotatedUser = "Sam Taylor";
      device.BootMode = "Verified";
      device.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
      device.ETag = @"&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
      device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
      device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/3/2019");
      device.MacAddress = "d8f2ca768004";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 2, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Staff";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "0WQF91BM500910R";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3459";
      device.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
      device.AnnotatedUser = "mlee@yourcompany";
      device.BootMode = "Verified";
      device.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
      device.ETag = @"&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
      device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
      device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/13/2019");
      device.MacAddress = "489D7BD80DBA";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 3, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Lost";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "6GZUG63H88LBNTE";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3460";
      device.AnnotatedLocation = "";
      device.AnnotatedUser = "mlee@yourcompany";
      device.BootMode = "Verified";
      device.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";                    
      device.ETag = @"&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
      device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
      device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/13/2019");
      device.MacAddress = "F1BFA80A6BB8";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 4, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Repair";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "6GZUG63H88LBNTE";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3461";
      device.AnnotatedLocation = "";
      device.AnnotatedUser = "";
      device.BootMode = "Verified";
      device.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
      device.ETag = @"&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
      device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
      device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/13/2019");
      device.MacAddress = "7B0B39DCBA98";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 5, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Retired";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "6RXSKLD4SM3Z8VG";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      device = new ChromeOsDevice();
      device.AnnotatedAssetId = "3462";
      device.AnnotatedLocation = @"USA \ New York \ Chelsea Office \ Ground Floor";
      device.AnnotatedUser = "";
      device.BootMode = "Verified";
      device.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
      device.ETag = @"&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
      device.EthernetMacAddress = "";
      device.FirmwareVersion = "Google_Nautilus.10431.94.0";
      device.Kind = "admin#directory#chromeosdevice";
      device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
      device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
      device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
      device.LastSync = DateTime.Parse("10/13/2019");
      device.MacAddress = "77C4FBBD131E";
      device.Meid = "";
      device.Model = "Samsung Chromebook Plus (V2)";
      device.Notes = "notes 6, many notes";
      device.OrderNumber = "";
      device.OrgUnitPath = @"/Staff/School1/School1 Stock";
      device.OsVersion = "76.0.3809.136";
      device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
      device.SerialNumber = "SNBK7BBY6PBCK7J";
      device.Status = "ACTIVE";
      device.SupportEndDateRaw = "02/02/2021";
      device.SupportEndDate = DateTime.Parse("02/02/2021");
      device.WillAutoRenew = true;
      devices.Add(device);

      return devices;
    } // GetChromeOsDevices_Sim

    /// <summary>
    /// Pulls all users for the customer page by page and saves each page through a UserImportRule.
    /// It needs OpenDirectoryService to have set _directoryService, _importRule and _organization
    /// first.
    /// </summary>
    public void SyncUsers()
    {
      try
      {
        if (_directoryService != null)
        {
          //List all users in the domain.
          MqEventLog.LogInformation("Getting users for customer ID:" + _customerID);

          // Only an explicit NO in the integration's SyncUsers field skips the sync; any other
          // stored value lets it run.
          if (_importRule != null && _importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.SyncUsers) != (int)YesNo.Values.NO)
          {
            // Every imported user defaults to the linked organization and to the MemberStaff
            // category unless the incoming data overrides these values.
            _importRule.Organization = _organization;
            UserImportRule job = new UserImportRule(_session, _importRule);
            job.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, _organization.ID.ToString());
            job.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.Category.MemberStaff).ToString());

            // An empty token requests the first page.
            Users users = GetUsersRequest("");

            int pageCount = 0;
            while (users != null)
            {
              IList<User> items = users.UsersValue;
              pageCount += 1;

              //save each page.
              job.CustomConverter = new GoogleUserDataConverter(_session, _importRule, _directoryService);
              // A fresh GoogleUserDataConverter is attached before each page is saved.
              job.SyncPage(items);

              // Google gave us another page to pull.
              if (!String.IsNullOrEmpty(users.NextPageToken))
              {
                MqEventLog.LogInformation("Finish synchronizing page " + pageCount + ". There are more users to sync.", MqEventLog.EventLogLevel.Basic);
                // GetUsersRequest returns null when the request throws, which ends the loop after
                // the pages already saved.
                users = GetUsersRequest(users.NextPageToken);
              }
              else
              {
                MqEventLog.LogInformation("Finish synchronizing page " + pageCount + ". No more users", MqEventLog.EventLogLevel.Basic);
                users = null;
                break;
              }
            }
          }
          else
          {
            MqEventLog.LogInformation("Disabled in the configuration item. Skip synchronizing users for customer ID:" + _customerID, MqEventLog.EventLogLevel.Basic);
          }
        } // directoryService not null
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    } // SyncUsers

    /// <summary>
    /// Opens the AssetsTemp project from the session and converts every Chrome OS device page into
    /// import files.
    /// </summary>
    public void GetDevicesForImport()
    {
      VNProject devicesProject = _session.OpenProject(VNProject.ProjTemplate.AssetsTemp);

      GetChromeOSDevicesForImport(devicesProject);
    } // GetDevicesForImport

    /// <summary>
    /// OUs are synced before the device pages are fetched, so any new OU paths are already choices
    /// on the asset field when the device import runs.
    /// </summary>
    public void SyncDevices()
    {
      try
      {
        MqEventLog.LogInformation("Starting synchronization with Google.");

        // Sync devices
        SyncOUs();
        GetDevicesForImport();
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    } // SyncDevices()

    /// <summary>
    /// Reads the ID token from the id_token query-string value and delegates to the string
    /// overload.
    /// </summary>
    public ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
    {
      string token = request.QueryString[QRY_STR_TOKEN].IfNull();
      return GetLogonInfo(token);
    }

    /// <summary>
    /// Always returns an ExternalLogonInfo; the user fields are filled only when the token
    /// validates, and otherwise the object keeps its defaults.
    /// </summary>
    public ExternalLogonInfo GetLogonInfo(string token)
    {
      ExternalLogonInfo info = new ExternalLogonInfo();

      try
      {
        MqEventLog.LogInformation("GetLogonInfo. validating token");
        Payload validPayload = null;
        // validPayload is assigned only on success, so it is never read when validation fails.
        if (IsValidToken(token, ref validPayload))
        {
          MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + validPayload.Subject);

          //https://developers.google.com/identity/sign-in/web/backend-auth
          info.UserName = validPayload.Email;
          info.UserAccount.UserName = info.UserName;
          info.UserAccount.Email = validPayload.Email;
          info.UserAccount.FirstName = validPayload.GivenName;
          info.UserAccount.LastName = validPayload.FamilyName;
          info.UserAccount.PictureURL = validPayload.Picture;
          info.UserAccount.ExternalID = validPayload.Subject;
          info.UserAccount.AuthenticationID = (int)AuthenticationMethodology.AuthenticationMethodType.GSUITE;
          info.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return info;
    } // GetLogonInfo

    /// <summary>
    /// Validates a Google ID token against the client ID stored by ConfigureAuthentication, which
    /// must run first. It returns true and sets payload only when validation finishes within the
    /// wait.
    /// </summary>
    public static bool IsValidToken(string token, ref Payload payload)
    {
      bool isValid = false;
      try
      {
        Task<Payload> validationTask = GoogleJsonWebSignature.ValidateAsync(token, new GoogleJsonWebSignature.ValidationSettings { Audience = new[] { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) } });
        // Waits at most 10000 ms. A timeout returns false with payload unchanged, and a validation
        // failure surfaces from Wait as an exception that is logged, so the result also stays
        // false.
        if (validationTask.Wait(10000))
        {
          MqEventLog.LogInformation("token validated with result:" + validationTask.Result);
          payload = validationTask.Result;
          isValid = true;
        }
        else
        {
          isValid = false;
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return isValid;
    } // IsValidToken 

    /// <summary>
    /// Moves the given device IDs into newOU in one MoveDevicesToOu request; the result is true
    /// only when the request returns an empty response.
    /// </summary>
    public bool UpdateDevicesOU(IList<string> devices, string newOU)
    {
      bool success = false;


      MqEventLog.LogInformation("Directory Service opened, setting devices:" + devices.FirstOrDefault() + " to OU:" + newOU + "\nCount:" + devices.Count);
      try
      {
        ChromeOsMoveDevicesToOu moveDevServData = new ChromeOsMoveDevicesToOu();

        moveDevServData.DeviceIds = devices;
        ChromeosdevicesResource.MoveDevicesToOuRequest request = _directoryService.Chromeosdevices.MoveDevicesToOu(moveDevServData, _customerID, newOU);
        string moveDevicesResult = request.Execute();

        // An empty response string counts as success, and any returned text is logged as the
        // error.
        if (string.IsNullOrEmpty(moveDevicesResult))
        {
          success = true;
        }
        else
        {
          MqEventLog.LogError("GSuiteClient.UpdateDevicesOU, Error: " + moveDevicesResult);
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return success;
    } // UpdateDevicesOU

    /// <summary>
    /// Sends the disable action for one device; success follows the same empty-response rule as
    /// UpdateDevicesOU.
    /// </summary>
    public bool DisableDevice(string deviceID)
    {
      bool success = false;

      MqEventLog.LogInformation("Directory Service opened, setting devices:" + deviceID);
      try
      {
        ChromeOsDeviceAction actionData = new ChromeOsDeviceAction();
        actionData.Action = ACTION_DISABLE;

        ChromeosdevicesResource.ActionRequest req = _directoryService.Chromeosdevices.Action(actionData, _customerID, deviceID);
        string actResult = req.Execute();

        if (string.IsNullOrEmpty(actResult))
        {
          success = true;
        }
        else
        {
          MqEventLog.LogError("GSuiteClient.DisableDevice, Error: " + actResult);
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return success;
    } // DisableDevice

    /// <summary>
    /// Lists every org unit for the customer and adds any OU path that is not yet a choice of the
    /// Organizational_Unit field on the AssetsTemp project.
    /// </summary>
    public void SyncOUs()
    {
      try
      {
        MqEventLog.LogInformation("Synchronizing OUs for customer ID:" + _customerID);

        OrgunitsResource.ListRequest ouListReq = _directoryService.Orgunits.List(_customerID);
        ouListReq.Type = OrgunitsResource.ListRequest.TypeEnum.All;
        IList<OrgUnit> ous = ouListReq.Execute().OrganizationUnits;
        Field orgUnitsField = _session.Projects.Get(VNProject.ProjTemplate.AssetsTemp).Fields.GetField(Asset.DtsFields.Organizational_Unit);
        ChoiceTable ouChoices = orgUnitsField.ChoiceValues;
        // A response without org units adds nothing.
        foreach (OrgUnit ou in ous ?? new List<OrgUnit>())
        {
          string ouPath = ou.OrgUnitPath;
          // Existing paths are skipped, so repeated syncs never add a duplicate choice.
          if (!ouChoices.ValueExists(ouPath))
          {
            ouChoices.AddChoiceToDB(ouPath);
          }
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    } // SyncOUs

    /// <summary>
    /// Copies the G Suite access setting into a global variable as an int. When the setting is YES,
    /// it also stores the client ID of the first G Suite devices integration for IsValidToken to
    /// use.
    /// </summary>
    public void ConfigureAuthentication(MqCensusSessionCore session)
    {
      try
      {
        YesNo.Values useGSuite = session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Allow_access_GSuite_IntegrationAPI);
        MqEventLog.LogInformation("GSuiteClient.Startup Initializing Authentication. Should enable?:" + useGSuite);

        GlobalVariables.Set(ConfigurationItemManager.Setting.Allow_access_GSuite_IntegrationAPI.ToString(), (int)useGSuite);

        if (useGSuite == YesNo.Values.YES)
        {

          //Search for the first record with type integration and source system type G Suite devices
          ImportRule intRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Integration, ImportRule.SourceSystemType.G_Suite_Devices, session);
          // With no G Suite devices integration, the client ID global is left as it was.
          if (intRule != null)
          {
            MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + intRule.ClientID);
            GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, intRule.ClientID);
          }
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    } // ConfigureAuthentication

    #region Authentication
    /// <summary>
    /// Entry point for authorization. It records the session, loads the requested integration or
    /// the first G Suite devices integration, and delegates to the private overload.
    /// </summary>
    public async Task<StandardResponse> OpenDirectoryService(MqCensusSessionCore session, System.Web.Mvc.Controller controller, int integrationRecordID)
    {
      // Default result when no integration is found or an exception occurs: failure with a
      // redirect to the not-enabled page.
      StandardResponse result = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };

      try
      {
        _session = session;

        _importRule = ImportRuleCollection.GetWithIDOrFirst(integrationRecordID, ImportRule.ImportEntityType.Integration, ImportRule.SourceSystemType.G_Suite_Devices, session);
        if (_importRule != null)
        {
          result = await OpenDirectoryService(_importRule, controller, session);
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return result;
    } // OpenDirectoryService

    /// <summary>
    /// Runs the OAuth flow for one integration. A stored or granted credential builds the
    /// DirectoryService and initializes this client; otherwise the caller gets Google's
    /// authorization URI as the redirect.
    /// </summary>
    private async Task<StandardResponse> OpenDirectoryService(ImportRule importGSuite, System.Web.Mvc.Controller controller, MqCensusSessionCore session)
    {
      StandardResponse result = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };

      try
      {
        string clientID = importGSuite.ClientID;
        string customerID = importGSuite.TenantID;
        string secretKey = importGSuite.SecretKey;

        if (importGSuite.Enabled)
        {
          // Flow metadata is looked up by integration ID, so each integration keeps its own token
          // store.
          AppFlowMetadata flowData = AuthResources.GetFlowData(importGSuite.ID, clientID, secretKey);
          MqEventLog.LogInformation("AppFlowMetadata retrieved or created for Google customer id:" + customerID);

          var asa = new AuthorizationCodeMvcApp(controller, flowData);

          MqEventLog.LogInformation("Checking stored credentials or sending authorization to Google, Client ID:" + clientID);
          // AuthorizeAsync returns a credential when a usable token exists, and otherwise returns
          // a redirect URI for user consent.
          var result2 = await asa.AuthorizeAsync(System.Threading.CancellationToken.None);

          if (result2 != null)
          {
            if (result2.Credential != null)
            {
              MqEventLog.LogInformation("GSuite.GetDirectoryService, Creating Directory Service with token issued on:" + result2.Credential.Token.IssuedUtc + " for user:" + result2.Credential.UserId);
              var service = new DirectoryService(new BaseClientService.Initializer()
              {
                HttpClientInitializer = result2.Credential,
                ApplicationName = ApplicationName,
              });

              // Init must run before anything below, because LinkToOrganization and every later
              // Directory API call depend on the fields it sets.
              this.Init(customerID, secretKey, service);

              result.Result = true;
              result.Redirect = "";

              // An organization already carrying this customer ID as its external ID is reused,
              // and LinkToOrganization runs only when none is found.
              _organization = session.Organizations.FindWithExternalID(customerID);
              if (_organization == null)
                LinkToOrganization(session, service, customerID);
            }
            else
            {
              MqEventLog.LogWarning("GSuite.GetDirectoryService, Could not authenticate. Need to authenticate with URI:\n" + result2.RedirectUri, MqEventLog.EventLogLevel.Basic);
              // Sends the caller to Google to grant access; after consent, a later call finds the
              // stored credential.
              result.Redirect = result2.RedirectUri;
            }
          }
          else
          {
            MqEventLog.LogWarning("GSuite.GetDirectory, Could not authenticate. Error in parameters\nfor aplication: BRAVOVIO", MqEventLog.EventLogLevel.Basic);
          }
        }
        else
        {
          MqEventLog.LogInformation("GSuite.GetDirectory, Integration with Google is not enabled.", MqEventLog.EventLogLevel.Basic);
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return result;
    } // OpenDirectoryService

    /// <summary>
    /// Finds or creates the organization for a Google customer. It prefers the customer record for
    /// the domain, name and country, falls back to the first listed domain, and matches existing
    /// organizations by a member email on that domain.
    /// </summary>
    private void LinkToOrganization(MqCensusSessionCore session, DirectoryService directoryService, string customerID)
    {
      try
      {
        if (directoryService != null && !string.IsNullOrEmpty(customerID))
        {
          string customerDomain = "";
          string customerName = "";
          string customerCountry = "";

          try
          {
            // Get the customer from google, which has more info than the domains
            CustomersResource.GetRequest request = directoryService.Customers.Get(customerID);
            // The name and country come from the customer's postal address; if that lookup throws,
            // they stay empty and the domain is looked up below.
            Customer customer = request.Execute();
            customerDomain = customer.CustomerDomain;
            customerName = customer.PostalAddress.OrganizationName;
            customerCountry = VNLocationCollection.GetCountryName(customer.PostalAddress.CountryCode);
            MqEventLog.LogInformation("Customer domain from customers:" + customerDomain);
          }
          catch (Exception exp)
          {
            MqEventLog.LogError("Error using Google customer entity. Error:" + exp);
          }

          // Used only when the customer lookup yielded no domain; the first domain the service
          // lists is taken.
          if (string.IsNullOrEmpty(customerDomain))
          {
            // The domains used by the integration to handle the domain of which we are authenticated to, and the other
            // domains that are linked to this domain. For now, we only collect the authenticated domain

            try
            {
              DomainsResource.ListRequest requestDomains = directoryService.Domains.List(customerID);
              Domains2 domainsResult = requestDomains.Execute();
              customerDomain = domainsResult.Domains[0].DomainName;
              MqEventLog.LogInformation("Customer domain from domains:" + customerDomain);
            }
            catch (Exception exp)
            {
              MqEventLog.LogError("Error using Google domains:" + exp);
            }
          }

          MqEventLog.LogInformation("Customer domain:" + customerDomain);
          // Link to an existing or new organization
          string customerEmail = customerDomain;
          if (!customerEmail.Contains("@"))
            customerEmail = "info@" + customerEmail;

          UserAccount acct = session.Organizations.FindFromMemberEmail(customerEmail);
          if (acct != null)
          {
            _organization = acct;
            // An organization matched by email is reused as it is, and its external ID is not
            // updated here.
            MqEventLog.LogWarning("Already linked to the organization:" + acct.Name + " using the email domain " + customerDomain + " but maybe not using the external customer id: "+ customerID + "\nConsider updating the customer id for faster lookup.", MqEventLog.EventLogLevel.Detailed);
          }
          else
          {
            MqEventLog.LogInformation("No organization using the domain:" + customerDomain);
            // A new organization stores the bare domain as its email and the customer ID as its
            // external ID, so later OpenDirectoryService calls find it directly.
            OrganizationAccount orguacct = new OrganizationAccount();
            orguacct.Email = customerDomain;
            orguacct.ExternalID = customerID;

            if (!string.IsNullOrEmpty(customerCountry))
            {
              // The country name from the customer record selects the location by short name.
              VNLocation loc = session.Locations.GetByShortName(customerCountry, null);
              orguacct.LocationID = loc.ID;
            }

            // Without a customer name from Google, the name falls back to the domain, as in
            // "Organization: example.org".
            if (string.IsNullOrEmpty(customerName))
              customerName = "Organization: " + customerDomain;

            orguacct.Name = customerName;

            int orgUserId = session.Organizations.Create(orguacct);
            // The organization is reloaded by external ID so _organization holds the stored
            // account.
            _organization = session.Organizations.FindWithExternalID(customerID);
          }
        }
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    } // LinkToOrganization

    /// <summary>
    /// Drops the cached token and flow for one integration, then reloads the authentication
    /// globals, so the next OpenDirectoryService starts a fresh authorization.
    /// </summary>
    public void Reset(MqCensusSessionCore session, int integrationRecID)
    {
      try
      {
        ClearCachedSecurity(integrationRecID);
        this.ConfigureAuthentication(session);
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    }

    /// <summary>
    /// Clears the stored OAuth token for an integration, whether it is reached through the cached
    /// flow's data store or through a new store created for the same ID, then removes the cached
    /// flow.
    /// </summary>
    private void ClearCachedSecurity(int integrationRecID)
    {
      GSuiteDataStore dataStore = null;

      try
      {
        if (AuthResources.GoogleAppFlowMetadataList != null)
        {
          // Reads the cached flow for this integration to reach the data store that holds its
          // token.
          AppFlowMetadata apFlowMetaData = AuthResources.GetFlowData(integrationRecID, "", "");
          if (apFlowMetaData != null)
            dataStore = (GSuiteDataStore)apFlowMetaData.Flow.DataStore;
        }

        if (dataStore == null)
        {
          // Without a cached flow, a store is created for the integration ID so its persisted
          // token can still be cleared.
          dataStore = new GSuiteDataStore(integrationRecID);
        }

        if (dataStore != null)
          dataStore.ClearToken();

        AuthResources.ClearFlowData(integrationRecID);
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }
    }
    #endregion

    #region Utilities

    /// <summary>
    /// Builds a per-page file name from the device range plus a random six-digit suffix between
    /// 100000 and 999998; GetFileName(1, 50) gives a name such as
    /// "ChromeOSDevices.xml_1-50_483920.xml".
    /// </summary>
    string GetFileName(int startRange, int EndRange)
    {
      Random rn = new Random();
      return (CHROMEBOOK_IMPORT_FILE +
        "_" + startRange + "-" + EndRange +
        "_" + rn.Next(100000, 999999) + ".xml");
    }

    /// <summary>
    /// Fetches one page of users for the customer, sorted by given name with the full projection.
    /// An empty token returns the first page, and any exception returns null.
    /// </summary>
    private Users GetUsersRequest(string pageToken)
    {
      Users result = null;
      // Create the request to pass to the server.  
      // This request retrieves the users in batches of MAX_RESULTS_PER_QUERY_PAGE.
      try
      {
        UsersResource.ListRequest getRequest = _directoryService.Users.List();
        getRequest.Customer = _customerID;
        getRequest.MaxResults = MAX_RESULTS_PER_QUERY_PAGE;
        getRequest.OrderBy = UsersResource.ListRequest.OrderByEnum.GivenName;
        getRequest.Projection = UsersResource.ListRequest.ProjectionEnum.Full;
        if (!string.IsNullOrEmpty(pageToken))
        {
          getRequest.PageToken = pageToken;
        }

        result = getRequest.Execute();
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return result;
    }

    /// <summary>
    /// Returns the lost-OU value from the integration record, or an empty string when the read
    /// throws, including when no integration is loaded.
    /// </summary>
    public string LostOU()
    {
      string result = "";
      try
      {
        result = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);
      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return result;
    } // LostOU




    #endregion


    /// <summary>
    /// Builds a partial ChromeOsDevice from a local asset, with the device ID, asset tag, notes,
    /// and the location and assigned user when they are set. UpdateDevice sends it to Google.
    /// </summary>
    private ChromeOsDevice ConvertToDevice(AssetBase asset)
    {
      ChromeOsDevice chromeOs = new ChromeOsDevice();
      chromeOs.DeviceId = asset.ExternalID;
      chromeOs.AnnotatedAssetId = asset.AssetTag;
      chromeOs.Notes = asset.Notes;

      VNProject devProj = _session.Projects.Get(VNProject.ProjTemplate.AssetsTemp);

      // The location choice ID is converted only when it is not -5555, and a choice that resolves
      // to no name leaves the annotated location unset.
      if (asset.Location != -5555)
      {
        MqEventLog.LogInformation("Converting location id:" + asset.Location);
        string location = devProj.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location);
        if (!String.IsNullOrEmpty(location))
        {
          MqEventLog.LogInformation("Converted location id:" + asset.Location + " to :" + location);
          chromeOs.AnnotatedLocation = location;
        }

      }

      // The assigned user is sent as the value of the user field named in the integration
      // settings. When that name is empty or matches no field, Email_1 is used.
      if (asset.AllocatedToPerson != -5555)
      {
        MqEventLog.LogInformation("Converting allocated person id:" + asset.AllocatedToPerson);
        UserAccount person = _session.UserAccounts.Get(asset.AllocatedToPerson);
        string fieldToSearch = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.UserFieldToMap);
        Field field = null;
        if (!string.IsNullOrEmpty(fieldToSearch))
        {
          field = _session.Projects.GetUsersProject().Fields.GetField(fieldToSearch, true);
        }

        if (field == null)
          field = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Email_1);

        string allocatedToPerson = person.DtsRecUser.GetFieldValue(field).IfNull();

        MqEventLog.LogInformation("Converted allocated person id:" + asset.AllocatedToPerson + " to :" + allocatedToPerson);
        chromeOs.AnnotatedUser = allocatedToPerson;
      }

      return chromeOs;
    } // ConvertToDevice

    /// <summary>
    /// Runs pending deprovisioning for every G Suite devices integration and returns true when at
    /// least one asset was deprovisioned and cleared in any of them.
    /// </summary>
    public bool DeprovisionPendingDevices(System.Web.Mvc.Controller controller)
    {
      bool success = false;
      try
      {
        // Get all the Chromebooks 
        VNProject devicesProject = _session.Projects.Get(VNProject.ProjTemplate.AssetsTemp);


        int[] integrationIDs = GetIntegrationIDs(_session);

        foreach (int id in integrationIDs)
        {
          // The results are OR-ed, so one failing integration does not hide success in another,
          // and processing continues after it.
          success |= DeprovisionPendingDevices_OneIntegration(controller, id, devicesProject);
        }


      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return success;
    } // DeprovisionPendingDevices

    bool DeprovisionPendingDevices_OneIntegration(System.Web.Mvc.Controller controller, int integrationRecID, VNProject assetsProj)
    {
      bool atLeastOneWasUpdated = false;
      try
      {
        bool isAuthenticated = false;
        FieldValueCollection updatedFields = assetsProj.FieldValuesToSave();
        updatedFields.Add(Asset.DtsFields.ToDoActions, "");

        // Each reason is queried separately, so the reason sent to Google always matches the
        // asset's stored to-do.
        foreach (DeprovisioningReason enumVal in Enum.GetValues(typeof(DeprovisioningReason)))
        {
          List<AssetBase> assets = GetDevicesPendingAction(enumVal.ToString(), assetsProj, integrationRecID);

          if (assets != null && assets.Count > 0)
          {
            if (!isAuthenticated)
            {
              // Authorization runs on a worker task with a 10000 ms limit. If it times out or
              // fails, the next reason with pending assets tries again.
              Task<StandardResponse> taskResult = Task.Run(() => this.OpenDirectoryService(_session, controller, integrationRecID));
              if (taskResult.Wait(10000))
                isAuthenticated = taskResult.Result.Result;
            }

            if (isAuthenticated)
            {
              foreach (AssetBase asset in assets)
              {

                // An asset without an external ID fails in DeprovisionDevice and keeps its to-do.
                if (DeprovisionDevice(asset.ExternalID, enumVal))
                {
                  // Modify the field value in our database if the google call went through successfully.
                  assetsProj.Records.GetRecord(asset.ID).Update(updatedFields);
                  atLeastOneWasUpdated = true;
                }
              }
            }
            else
            {
              MqEventLog.LogWarning("Could not open a session with Google", MqEventLog.EventLogLevel.Basic);
            }
          }
        }

      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return atLeastOneWasUpdated;
    } // DeprovisionPendingDevices_OneIntegration


    List<AssetBase> GetDevicesPendingAction(string action, VNProject assetsProj, int integrationRecID)
    {
      List<AssetBase> assets = null;
      SQLStatementBuilder query = new SQLStatementBuilder();

      query.AddEqualCondition(Asset.DtsFields.ToDoActions, action);
      query.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);

      DataTable assetTable = assetsProj.Records.Get(query, Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name);

      if (assetTable != null && assetTable.Rows.Count > 0)
      {
        assets = new List<AssetBase>();

        foreach (DataRow row in assetTable.Rows)
        {
          VNDataRow vnRow = new VNDataRow(row);
          AssetBase asset = new AssetBase();
          asset.ID = vnRow.GetL(Asset.DtsFields.ID.Name);
          asset.ExternalID = vnRow.Get(Asset.DtsFields.ExternalID.Name);
          assets.Add(asset);
        }
      }

      return assets;
    } // GetDevicesPendingAction
    /// <summary>
    /// Pushes the asset's tag, notes, location and assigned user to its Google device record;
    /// success means Google returned the updated device.
    /// </summary>
    public bool UpdateDevice(AssetBase asset)
    {
      bool success = false;

      MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID);
      try
      {

        ChromeOsDevice data = ConvertToDevice(asset);
        ChromeosdevicesResource.UpdateRequest updateReq = _directoryService.Chromeosdevices.Update(data, _customerID, data.DeviceId);

        data = updateReq.Execute();
        if (data != null)
        {
          success = true;
        }
        else
        {
          MqEventLog.LogError("Updating device failed");
        }

      }
      catch (Exception exp)
      {
        MqEventLog.LogError(exp);
      }

      return success;
    } // UpdateDevice

    /// <summary>
    /// Deprovisions one device with the reason's member name. An empty device ID returns false
    /// without calling Google, and any non-empty response is logged as an error and returns false.
    /// </summary>
    public bool DeprovisionDevice(string deviceID, DeprovisioningReason reason)
    {
      bool success = false;
      if (!string.IsNullOrEmpty(deviceID))
      {
        MqEventLog.LogInformation("Device:" + deviceID + " reason:" + reason);
        try
        {
          ChromeOsDeviceAction actionData = new ChromeOsDeviceAction();
          actionData.Action = ACTION_DEPROVISION;
          actionData.DeprovisionReason = reason.ToString();

          ChromeosdevicesResource.ActionRequest req = _directoryService.Chromeosdevices.Action(actionData, _customerID, deviceID);
          string actResult = req.Execute();

          if (string.IsNullOrEmpty(actResult))
          {
            MqEventLog.LogInformation("Device:" + deviceID + " deprovisioned in Google for reason:" + reason);
            success = true;
          }
          else
          {
            MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + actResult);
          }
        }
        catch (Exception exp)
        {
          MqEventLog.LogError(exp);
        }
      }

      return success;
    } // DeprovisionDevice

    /// <summary>
    /// Returns the record IDs of every configuration item that is an import rule with the G Suite
    /// devices source type; DeprovisionPendingDevices runs once for each ID.
    /// </summary>
    public static int[] GetIntegrationIDs(MqCensusSessionCore session)
    {
      VNProject impRule = session.Projects.Get(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems);
      SQLStatementBuilder query = new SQLStatementBuilder();
      query.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.Type.ImportRule);
      query.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.G_Suite_Devices);

      return impRule.Records.GetIDs(query);
    } // GetIntegrationIDs


  } // end of GSuiteClient
} // end namespace
