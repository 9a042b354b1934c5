/*
 * Checks ServiceCoreController actions end to end. xUnit builds a new instance per test, so each
 * test starts from a reset census, seeds assets directly through the store, and then calls actions
 * through Harness. Post sends JSON and Get sends a query string; both default to project "Assets"
 * and the signed-in user "admin". Passing user: null sends an unauthenticated request, which these
 * tests expect to receive a 401. Assertions check both the response text and the field values
 * stored afterwards.
 */
using System.IO;
using MqCenCore;
using Newtonsoft.Json.Linq;
using ServiceCensusCore.Controllers;
using Xunit;
using F = MqCenCore.Asset.DtsFields;

namespace Census.Tests
{
    public class ServiceCoreTests
    {
        readonly VNProject _assets;

        public ServiceCoreTests()
        {
            Harness.NewCensus();
            _assets = Harness.Open().OpenProject("Assets");
        }

        static FakeResponse Post(string action, string json, string project = "Assets", string user = "admin") =>
            Harness.Call(new ServiceCoreController(), action, method: "POST", json: json, user: user, route: new { project });

        static FakeResponse Get(string action, string query, string project = "Assets", string user = "admin", object id = null) =>
            Harness.Call(new ServiceCoreController(), action, query, user: user, route: new { project, id });

        /// <summary>
        /// Values are ';'-separated name or ID assignments, such as "Name=a;SerialNumber=S1". The
        /// tests rely on the returned IDs starting at 1 in the reset database.
        /// </summary>
        int Asset(string values)
        {
            FieldValueCollection vals = new FieldValueCollection(_assets);
            vals.Load(values, ';');
            return _assets.Records.Create(vals);
        }

        /// <summary>
        /// Gives null when the record does not exist.
        /// </summary>
        string Value(int id, VNDBUtils.DtsFieldDef field) => _assets.Records.GetRecord(id)?.GetFieldValueS(field);

        [Fact]
        public void FindRecordsByLocationSetsLastAuditAndRefusesAnEmptyUser()
        {
            // Records store location as choice ID 6 or 7, while the request names the location
            // "Main Campus". Only records 1 and 2 are returned, and only their LastAudit is set.
            Asset("Location=6"); Asset("Location=6"); Asset("Location=7");
            JObject found = JObject.Parse(Post("FindRecordsByLocation", @"{UserName:'admin',ProjectName:'Assets',Location:'Main Campus'}").Text);
            Assert.Equal("[1,2]", found["Data"]["IdCollection"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.NotEqual("", Value(2, F.LastAudit));
            Assert.Equal("", Value(3, F.LastAudit));
            Assert.Equal(@"{""Data"":null,""Result"":false,""ErrorCodes"":[""InvalidInputs: UserName is required.""]}",
                Post("FindRecordsByLocation", @"{UserName:'',ProjectName:'Assets',Location:'6'}").Text);
            // The unauthenticated call gets a 401, and record 3's LastAudit stays empty, so the
            // refused call changed nothing.
            Assert.Equal(401, Post("FindRecordsByLocation", @"{UserName:'admin',ProjectName:'Assets',Location:'7'}", user: null).StatusCode);
            Assert.Equal("", Value(3, F.LastAudit));
        }

        [Fact]
        public void UpdateFieldsSavesValuesByNameOrID()
        {
            int id = Asset("Name=a");
            // Fields are addressed by name (Model) or by ID string ('9'). The name "Main Campus"
            // is stored as choice ID 6.
            Assert.Equal(@"{""Result"":true,""ErrorCodes"":null}", Post("UpdateFields", $"{{UserName:'admin',ProjectName:'Assets',RecordId:{id},fieldValues:{{Model:'XPS','9':'Main Campus'}}}}").Text);
            Assert.Equal("XPS", Value(id, F.Model));
            Assert.Equal("6", Value(id, F.Location));
            Assert.Equal(401, Post("UpdateFields", $"{{UserName:'admin',ProjectName:'Assets',RecordId:{id},fieldValues:{{Model:'X'}}}}", user: null).StatusCode);
            Assert.Equal("XPS", Value(id, F.Model));
        }

        [Fact]
        public void AddAllocatesANewAssetAndWithoutAPersonCreatesNothing()
        {
            // Add answers with the new record ID as plain text. Without Allocated_To_Person it
            // answers "0", creates no record and logs the values as ID=value pairs.
            Assert.Equal("1", Post("Add", @"{FieldValues:{AssetType:'4',Allocated_To_Person:'2',SerialNumber:'S9'}}").Text);
            Assert.Equal("4", Value(1, F.AssetType));
            Assert.Equal("2", Value(1, F.Allocated_To_Person));
            Assert.Equal("S9", Value(1, F.SerialNumber));
            Assert.Equal("0", Post("Add", @"{FieldValues:{AssetType:'4',SerialNumber:'S10'}}").Text);
            Assert.Null(_assets.Records.GetRecord(2));
            Assert.Contains("no allocated to person 4=4;6=S10", File.ReadAllText(Path.Combine(Harness.Folder, "Logs", "census.log")));
        }

        [Fact]
        public void AddMultipleCreatesAnAssetPerRowKeepsQuotedCommasAndReportsUnknownTypes()
        {
            // Columns map to field IDs 5, 6 and 2, and the '&'-separated common values are added
            // to every row. Rows split on both \r\n and \n. In row 1 the quoted "Smith, J" stays
            // one value and Laptop becomes type 3; row 2 gives type 3 directly. The unknown type
            // "Phone" is reported with its raw line, and no record 3 is created.
            JObject result = JObject.Parse(Post("AddMultiple", @"{CommonFieldVals:'9=Main Campus&8=Dell',UniqueFields:[{ID:5},{ID:6},{ID:2}],
                UniqueFieldVals:'Laptop,S1,""Smith, J""\r\n3,S2,Kid\nPhone,S3,Bad'}").Text);
            Assert.False((bool)result["Result"]);
            Assert.Equal("No Asset Type found.", (string)result["Data"]["Errors"][0]["ErrorMsg"]);
            Assert.Equal("Phone,S3,Bad", (string)result["Data"]["Errors"][0]["FailedVals"]);
            Assert.Single(result["Data"]["Errors"]);
            Assert.Equal("Smith, J", Value(1, F.Name));
            Assert.Equal("3", Value(1, F.AssetType));
            Assert.Equal("Dell", Value(2, F.Manufacturer));
            Assert.Equal("3", Value(2, F.AssetType));
            Assert.Null(_assets.Records.GetRecord(3));
        }

        [Fact]
        public void GetConfigurationSettingsAnswersTheRecordsValuesOfTheFields()
        {
            int id = Asset("Model=XPS;SerialNumber=S1");
            // The answer lists the stored values for the requested field names as ID=value pairs:
            // 7=XPS;6=S1.
            Assert.Equal(@"{""Data"":""7=XPS;6=S1"",""Result"":true,""ErrorCodes"":null}",
                Post("GetConfigurationSettings", $"{{UserName:'admin',ProjectName:'Assets',RecordId:{id},fieldValues:{{Model:'',SerialNumber:''}}}}").Text);
        }

        [Fact]
        public void DeleteBatchDeletesTheRecords()
        {
            Asset("Name=a"); Asset("Name=b"); Asset("Name=c");
            // RecordIDs is a comma-separated string; only record 2 remains afterwards.
            Post("DeleteBatch", @"{Project:'Assets',UserID:'2',RecordIDs:'1,3'}");
            Assert.Equal(new[] { 2 }, _assets.Records.GetIDs(new VNDBUtils.SQLStatementBuilder()));
        }

        [Fact]
        public void UserConfirmationSetsLastAuditAndConfirmation()
        {
            Asset("Name=a"); Asset("Name=b");
            Post("UserConfirmation", @"{Project:'Assets',UserID:'2',RecordIDs:'2'}");
            Assert.NotEqual("", Value(2, F.User_Confirmation));
            Assert.NotEqual("", Value(2, F.LastAudit));
            Assert.Equal("", Value(1, F.User_Confirmation));
        }

        [Fact]
        public void GetListListsTheQueryLayoutAndSortAndNeedsSignIn()
        {
            Asset("Name=b;SerialNumber=S2;AssetType=3"); Asset("Name=a;SerialNumber=S1;AssetType=4");
            // Choice fields come back by name, and with SortID 6 record 2 (S1) comes before record
            // 1 (S2).
            Assert.Equal(@"[{""ID"":""2"",""Name"":""a"",""AssetTag"":"""",""AssetType"":""Desktop"",""SerialNumber"":""S1"",""Location"":""""},"
                + @"{""ID"":""1"",""Name"":""b"",""AssetTag"":"""",""AssetType"":""Laptop"",""SerialNumber"":""S2"",""Location"":""""}]",
                Get("GetList", "QueryID=1&LayoutID=1&SortID=6").Text);
            Assert.Equal(401, Get("GetList", "QueryID=1&LayoutID=1", user: null).StatusCode);
        }

        [Fact]
        public void FindFirstAnswersTheFirstMatchingAssetOrUser()
        {
            Asset("Name=a;SerialNumber=S1"); Asset("Name=b;SerialNumber=S2;AssetType=5");
            Assert.Equal(@"{""ID"":""2"",""Name"":""b"",""SerialNumber"":""S2"",""AssetType"":""Chromebook"",""AssetTag"":"""",""Location"":"""",""Model"":"""",""Manufacturer"":""""}",
                Get("FindFirstUserInput", "matchKey=S2").Text);
            Assert.Contains(@"""Name"":""a""", Get("Get", "", id: "1").Text);
            // Here the project route value is "2", and the answer is the matching user from a
            // freshly reset census.
            Assert.Equal(@"{""ID"":""2"",""UserName"":""admin"",""Full_Name"":""Administrator"",""Email_1"":""""}", Post("FindFirst", "{MatchKey:'Administrator',LayoutID:2}", "2").Text);
            Assert.Contains(@"""UserName"":""svc""", Post("GetFromRequest", "{MatchKey:'1'}", "Users").Text);
        }

        [Fact]
        public void UsersAreSearchedByLunchIDOnlyWithAnEduConfiguration()
        {
            // The user is inserted with raw SQL. A Lunch_ID search returns "Invalid request" until
            // the configuration name is changed to one containing "edu".
            Harness.Open().Store.Command("INSERT INTO tblUsers (UserName, Lunch_ID) VALUES ('kid', 'L7')").ExecuteNonQuery();
            Assert.Equal("Invalid request", Get("FindFirstUserInput", "matchKey=L7", "Users").Text);
            Harness.Open().Store.Command("UPDATE tblSettings SET Value = 'Springfield edu' WHERE Name = 'MyCenConfigurationName'").ExecuteNonQuery();
            Assert.Contains(@"""UserName"":""kid""", Get("FindFirstUserInput", "matchKey=L7", "Users").Text);
        }
    }
}
