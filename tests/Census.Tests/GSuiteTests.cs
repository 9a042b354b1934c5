using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2.Responses;
using GSuiteAPI;
using MqCenCore;
using Newtonsoft.Json.Linq;
using ServiceCensusCore;
using ServiceCensusCore.Controllers;
using Xunit;

namespace Census.Tests
{
    /// <summary>The Google stand-in on :18089 with the shipped data plus 49 devices, so that devices come in two pages.</summary>
    public class GoogleStandIn : IDisposable
    {
        /// <summary>
        /// The fixed port must match the 18089 passed to the server process below.
        /// </summary>
        public const string Url = "http://127.0.0.1:18089/";
        readonly Process _server;

        public GoogleStandIn()
        {
            string g = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/GoogleServer/"), data = Path.GetTempFileName();
            // Range(4, 49) adds dev-004 to dev-052 at the front of the chromeosdevices array, each
            // followed by a comma so the shipped entries still follow. With the shipped devices
            // that makes the 52 the sync test expects in pages 1-50 and 51-52, and dev-003 lands
            // in the second page.
            File.WriteAllText(data, File.ReadAllText(g + "data.json").Replace("\"chromeosdevices\": [", "\"chromeosdevices\": [" + string.Concat(Enumerable.Range(4, 49).Select(i => $"{{\"deviceId\":\"dev-{i:000}\"}},"))));
            // The server runs under mono with the port and data file as arguments; its output is
            // redirected so the test can wait on it.
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{g}bin/GoogleServer.exe\" 18089 \"{data}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first line, so no test calls it before then.
            _server.StandardOutput.ReadLine();
            // The rest of the output is drained in the background without awaiting, so a full pipe
            // never stalls the server.
            _server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            File.Delete(data);
        }

        /// <summary>
        /// xUnit disposes the class fixture once all tests of the class have run, so one server
        /// serves every test.
        /// </summary>
        public void Dispose() => _server.Kill();
    }

    public class GSuiteTests : IClassFixture<GoogleStandIn>, IDisposable
    {
        /// <summary>
        /// Opened fresh in each test's constructor and closed in Dispose.
        /// </summary>
        readonly MqCensusSessionCore _s;
        string ImportFolder => Path.Combine(Harness.Folder, "Import/ExternalData/ChromeOsDevices");

        public GSuiteTests()
        {
            Harness.NewCensus();
            // Clearing the token and flow data after the new census makes every test start
            // unconnected, so consent has to happen again each time.
            new GSuiteDataStore(1).ClearToken();
            AuthResources.ClearFlowData(1);
            // An empty import folder lets the tests count exactly the files their own sync wrote.
            if (Directory.Exists(ImportFolder)) Directory.Delete(ImportFolder, true);
            _s = Harness.Open();
            // Tests refer to this rule as configuration record 1 and to the assets as records 1 to
            // 3, in creation order, each with ExternalID dev-00N.
            Add(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, "Type=1;SourceType=2;EntityType=4;ClientID=c1;TenantID=C01abc123;SecretKey=s1;Enabled=1");
            for (int i = 1; i <= 3; i++) Add(VNProject.ProjTemplate.Assets, $"Name=CB{i};ExternalID=dev-00{i};IntegrationSource=1");
        }

        public void Dispose() => _s.CloseSession();

        void Add(VNProject.ProjTemplate p, string values) => _s.Projects.Get(p).Records.Create(Values(p, values));

        void Set(VNProject.ProjTemplate p, int id, string values) => _s.Projects.Get(p).Records.Update(id.ToString(), Values(p, values));

        /// <summary>
        /// Values must not contain ';', as Load splits the text on it into Name=Value pairs.
        /// </summary>
        FieldValueCollection Values(VNProject.ProjTemplate p, string values)
        {
            FieldValueCollection v = new FieldValueCollection(_s.Projects.Get(p));
            v.Load(values, ';');
            return v;
        }

        /// <summary>
        /// The token saved for integration record 1 under the key integration1; null when none has
        /// been stored or after Reset.
        /// </summary>
        static TokenResponse StoredToken => new GSuiteDataStore(1).GetAsync<TokenResponse>("integration1").Result;

        static string Token => StoredToken?.AccessToken;

        /// <summary>Follows the consent redirect to the callback, which stores the token and redirects back.</summary>
        static void Connect()
        {
            string consent = Harness.Call(new GSuiteController(), "SyncDevices", route: new { id = 1 }).RedirectLocation;
            Assert.StartsWith(GoogleStandIn.Url + "o/oauth2/auth?", consent);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(consent);
            // Auto-redirect is off so the Location header, the callback URL carrying the code and
            // state, can be read instead of followed.
            request.AllowAutoRedirect = false;
            string back;
            using (WebResponse r = request.GetResponse()) back = r.Headers["Location"];
            // The callback gets that query without its leading '?'; it stores the token and
            // redirects to the app root.
            FakeResponse callback = Harness.Call(new AuthCallbackController(), "IndexAsync", new Uri(back).Query.Substring(1), route: new { id = "1" });
            Assert.Equal("http://127.0.0.1:8080/", callback.RedirectLocation);
            Assert.NotNull(Token);
        }

        static JToken Device(string id)
        {
            WebClient c = new WebClient();
            c.Headers["Authorization"] = "Bearer " + Token;
            return JObject.Parse(c.DownloadString(GoogleStandIn.Url + "admin/directory/v1/customer/C01abc123/devices/chromeos"))["chromeosdevices"].First(d => (string)d["deviceId"] == id);
        }

        /// <summary>
        /// Calls run as admin unless user is given; passing null drops the user, which the OU test
        /// uses to show that nothing changes.
        /// </summary>
        static string Post(string action, string json, string user = "admin") => Harness.Call(new GSuiteController(), action, method: "POST", json: json, user: user).Text;

        [Fact]
        public void SyncDevicesAsksConsentThenWritesDevicesPageByPageAndAddsOUs()
        {
            Connect();
            // With a token the same call syncs and redirects to the index page.
            Assert.Equal("/GSuite/IndexAsync", Harness.Call(new GSuiteController(), "SyncDevices", route: new { id = 1 }).RedirectLocation);
            string[] files = Directory.GetFiles(ImportFolder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            Assert.StartsWith("ChromeOSDevices.xml_1-50_", files[0]);
            Assert.StartsWith("ChromeOSDevices.xml_51-52_", files[1]);
            Assert.Contains("<Field ID=\"11\" Name=\"ExternalID\">dev-003</Field>", File.ReadAllText(Path.Combine(ImportFolder, files[1])));
            // The device's OU /Students is added as a choice of the assets' Organizational_Unit
            // field.
            Assert.True(_s.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues.ValueExists("/Students"));
            Assert.Equal("/GSuite/IndexAsync", Harness.Call(new GSuiteController(), "ChomeOSDevicesToXML").RedirectLocation);
            // ChomeOSDevicesToXML writes its own two pages next to the first two, so the count
            // doubles to 4.
            Assert.Equal(4, Directory.GetFiles(ImportFolder).Length);
        }

        [Fact]
        public void SyncUsersImportsUsersWithDefaultsUnlessTheRuleSaysNo()
        {
            Connect();
            // SyncUsers=2 on the rule stops the import, so u1 must not exist yet; after switching
            // to 1 it is imported.
            Set(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, 1, "SyncUsers=2");
            Harness.Call(new GSuiteController(), "SyncUsers");
            VNProject users = _s.Projects.GetUsersProject();
            Assert.Null(users.Records.FindFirstWithAnyKey("u1", UserAccount.DtsFields.ExternalID.ID));
            Set(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, 1, "SyncUsers=1");
            Assert.Equal("/GSuite/IndexAsync", Harness.Call(new GSuiteController(), "SyncUsers").RedirectLocation);
            DtsRecord ann = users.Records.FindFirstWithAnyKey("u1", UserAccount.DtsFields.ExternalID.ID);
            // The customer ID C01abc123 becomes a user record of its own with Category 1, and the
            // last field checked on the imported user holds that record's ID.
            DtsRecord org = users.Records.FindFirstWithAnyKey("C01abc123", UserAccount.DtsFields.ExternalID.ID);
            Assert.Equal("1", org.GetFieldValueS(UserAccount.DtsFields.Category));
            Assert.Equal("ann.lee@example.edu;Ann Lee;2;" + org.ID, string.Join(";", ann.GetFieldValues(new[] { 2, 3, 12, 14 }).Select(v => v.Value)));
        }

        [Fact]
        public void SyncAllAnswersJson()
        {
            // Without a token SyncAll answers JSON with Result false and the consent URL to
            // redirect to, instead of redirecting itself.
            Assert.StartsWith("{\"Result\":false,\"Redirect\":\"" + GoogleStandIn.Url, Harness.Call(new GSuiteController(), "SyncAll").Text);
            Connect();
            Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":\"Sync done.\"}", Harness.Call(new GSuiteController(), "SyncAll").Text);
            Assert.NotNull(_s.Projects.GetUsersProject().Records.FindFirstWithAnyKey("u2", UserAccount.DtsFields.ExternalID.ID));
            // After connecting, one SyncAll imports users and writes both device pages.
            Assert.Equal(2, Directory.GetFiles(ImportFolder).Length);
        }

        [Fact]
        public void CallbackAnswersErrorsWithoutAGoodCodeAndStoresTheTokenWithOne()
        {
            // With no query every part of the error text is empty.
            Assert.Equal("Error: , ,", Harness.Call(new AuthCallbackController(), "IndexAsync", route: new { id = "1" }).Text);
            Assert.Matches("^Error: .*invalid_grant", Harness.Call(new AuthCallbackController(), "IndexAsync", "code=bad&state=x", route: new { id = "1" }).Text);
            // The description arrives decoded as Tom & Jerry and is HTML-encoded in the answer;
            // none of these calls stores a token, and Connect still works afterwards.
            Assert.Equal("Error: access_denied, Tom &amp; Jerry,", Harness.Call(new AuthCallbackController(), "IndexAsync", "error=access_denied&error_description=Tom %26 Jerry", route: new { id = "1" }).Text);
            Assert.Null(Token);
            Connect();
        }

        [Fact]
        public void IndexAsyncShowsItsView()
        {
            // Razor views compile only in ASP.NET's host (checked over HTTP); here: the action's view and its file.
            Assert.Equal("", Assert.IsType<System.Web.Mvc.ViewResult>(new GSuiteController().IndexAsync(System.Threading.CancellationToken.None)).ViewName);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../src/Views/GSuite/IndexAsync.cshtml")));
        }

        [Fact]
        public void LogOnWithABadTokenGoesBackToTheLogonPage()
        {
            // An id_token that fails verification sends the user to the portal logon page with the
            // message URL-escaped.
            Assert.Equal("/connect/logon.asp?errormessage=The%20sign-in%20could%20not%20be%20verified.", Harness.Call(new GSuiteController(), "LogOn", "id_token=bad").RedirectLocation);
        }

        [Fact]
        public void UpdateDevicesOUMovesTheAssetsDevice()
        {
            Connect();
            // Without a user the call answers empty and the device keeps /Students; as admin it
            // moves to /Staff.
            Assert.Equal("", Post("UpdateDevicesOU", "{\"Devices\":[\"1\"],\"OU\":\"/Staff\"}", user: null));
            Assert.Equal("/Students", (string)Device("dev-001")["orgUnitPath"]);
            Assert.Contains("OUs updated", Post("UpdateDevicesOU", "{\"Devices\":[\"1\"],\"OU\":\"/Staff\"}"));
            Assert.Equal("/Staff", (string)Device("dev-001")["orgUnitPath"]);
            // Access withdrawn in Google: the directory still opens with the stored token, the move fails.
            foreach (string t in new[] { Token, StoredToken.RefreshToken }) new WebClient().UploadString(GoogleStandIn.Url + "revoke?token=" + t, "");
            // The failed move comes back as JSON with Result false rather than as an exception.
            Assert.Contains("\"Result\":false", Post("UpdateDevicesOU", "{\"Devices\":[\"1\"],\"OU\":\"/Students\"}"));
        }

        [Fact]
        public void LostDeviceIsDisabledWithoutLostOUElseMovedThere()
        {
            Connect();
            // With no LostOU on the rule, a lost device is disabled in Google.
            Assert.Contains("Disabled", Post("OnLostDevices", "{\"Devices\":[\"2\"]}"));
            Assert.Equal("DISABLED", (string)Device("dev-002")["status"]);
            Add(VNProject.ProjTemplate.Assets, "Name=CB4;ExternalID=dev-gone;IntegrationSource=1");
            // Asset 4's ExternalID dev-gone is not in Google, so the call reports Result false.
            Assert.Contains("\"Result\":false", Post("OnLostDevices", "{\"Devices\":[\"4\"]}"));
            Set(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, 1, "LostOU=/Lost");
            // Once LostOU is set, the device is moved to that OU instead of being disabled.
            Assert.Contains("OU updated", Post("OnLostDevices", "{\"Devices\":[\"3\"]}"));
            Assert.Equal("/Lost", (string)Device("dev-003")["orgUnitPath"]);
        }

        [Fact]
        public void ResetClearsTheStoredToken()
        {
            Connect();
            // Without a user Reset is refused with 401 and the token stays; as admin it answers
            // Result true and the token is gone, so SyncDevices asks for consent again.
            Assert.Equal(401, Harness.Call(new GSuiteController(), "Reset", "integrationRecID=1").StatusCode);
            Assert.NotNull(Token);
            Assert.Contains("\"Result\":true", Harness.Call(new GSuiteController(), "Reset", "integrationRecID=1", user: "admin").Text);
            Assert.Null(Token);
            Assert.StartsWith(GoogleStandIn.Url, Harness.Call(new GSuiteController(), "SyncDevices", route: new { id = 1 }).RedirectLocation);
        }

        [Fact]
        public void UpdateDeviceWritesTagNotesLocationAndMappedPerson()
        {
            Connect();
            Set(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, 1, "UserFieldToMap=UserName");
            // Location and AllocatedToPerson go in as numbers but reach Google as text, Main
            // Campus and admin, so the controller looks them up. With UserFieldToMap=UserName the
            // person is written by that field, and user record 2 gives admin here, as it does in
            // the converter test below.
            Harness.Call(new GSuiteController(), "UpdateDevice", "ID=1&ExternalID=dev-001&AssetTag=T-1&Notes=n1&Location=6&AllocatedToPerson=2", user: "admin");
            JToken d = Device("dev-001");
            Assert.Equal("T-1;n1;Main Campus;admin", $"{d["annotatedAssetId"]};{d["notes"]};{d["annotatedLocation"]};{d["annotatedUser"]}");
        }

        [Fact]
        public void DeprovisionPendingDevicesDeprovisionsAndClearsToDo()
        {
            Connect();
            Set(VNProject.ProjTemplate.Assets, 3, "ToDoActions=retiring_device");
            Set(VNProject.ProjTemplate.Assets, 2, "ToDoActions=retiring_device;IntegrationSource=9");
            Assert.Contains("Deprovisioned", Post("DeprovisionPendingDevices", "{}"));
            Assert.Equal("retiring_device", (string)Device("dev-003")["deprovisionReason"]);
            Assert.Null(Device("dev-002")["deprovisionReason"]);
            VNProject assets = _s.Projects.Get(VNProject.ProjTemplate.Assets);
            Assert.Equal("", assets.Records.GetRecord(3).GetFieldValueS(Asset.DtsFields.ToDoActions));
            Assert.Equal("retiring_device", assets.Records.GetRecord(2).GetFieldValueS(Asset.DtsFields.ToDoActions));
        }

        [Fact]
        public void ConvertersMapDevicesAndUsersToFields()
        {
            VNProject assets = _s.Projects.Get(VNProject.ProjTemplate.Assets);
            Set(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems, 1, "UserFieldToMap=UserName");
            // The rule found is the one created in the constructor, now with
            // UserFieldToMap=UserName.
            ImportRule rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Integration, ImportRule.SourceSystemType.G_Suite_Devices, _s);
            ChromeOsDevice device = new ChromeOsDevice { DeviceId = "d", SerialNumber = "S", Model = "M", AnnotatedAssetId = "T", OrgUnitPath = "/OU", AnnotatedLocation = "L", AnnotatedUser = "admin" };
            // ToStringIDs lists FieldID=value pairs; AnnotatedUser admin becomes 10=2, the user
            // record whose UserName is admin.
            Assert.Equal("11=d;6=S;7=M;3=T;13=/OU;9=L;10=2", new GoogleDeviceDataConverter(assets, _s, rule).Convert(device).ToStringIDs());
            User user = new User { Id = "u", PrimaryEmail = "a@x", Name = new UserName { GivenName = "A", FamilyName = "B", FullName = "A B" } };
            // The primary email fills two fields, 2 and 6, and FullName goes to 3.
            Assert.Equal("15=u;2=a@x;6=a@x;4=A;5=B;3=A B", new GoogleUserDataConverter(_s, rule, null).Convert(user).ToStringIDs());
        }
    }
}
