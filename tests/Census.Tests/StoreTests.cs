/*
 * Exercises the store layer directly, each test on a census reset by the constructor: loading
 * field values, looking up choices, opening trusted sessions, and carrying values in built SQL as
 * parameters.
 */
using System.Linq;
using MqCenCore;
using VNDBUtils;
using Xunit;

namespace Census.Tests
{
    public class StoreTests
    {
        public StoreTests()
        {
            Harness.NewCensus();
        }

        [Fact]
        public void FieldValuesLoadByIDOrNameAndRemove()
        {
            VNProject assets = Harness.Open().OpenProject("Assets");
            FieldValueCollection values = new FieldValueCollection(assets);
            // Empty entries are skipped, the later "2=c" replaces "2=a=b", SerialNumber resolves
            // to ID 6, and unknown ID 99 is dropped, which leaves "2=c;6=S1".
            values.Load(";2=a=b;;SerialNumber=S1;2=c;99=x", ';');
            Assert.Equal("2=c;6=S1", values.ToStringIDs());
            Assert.True(values.Exists(2, out int index));
            values.Remove(2);
            Assert.False(values.Exists(2, out index));
            Assert.Equal("", values.GetValueS(Asset.DtsFields.Name));
        }

        [Fact]
        public void ChoicesAreLookedUpByNameAndUnknownNamesGiveNoValue()
        {
            VNProject assets = Harness.Open().OpenProject("Assets");
            // The lookup ignores case ("desktop" gives 4), and an unknown name gives -5555.
            Assert.Equal(4, assets.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, "desktop"));
            Assert.Equal(-5555, assets.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, "Phone"));
            Assert.Equal("Laptop", assets.Fields.ConvertToChoiceName(Asset.DtsFields.AssetType, 3));
        }

        [Fact]
        public void TrustedSessionIsRefusedForAnUnknownUser()
        {
            Assert.False(new MqCensusSessionCore().OpenTrustedSession("nobody", System.IO.Path.Combine(Harness.Folder, "census.db"), ""));
            // In a reset census, "admin" exists and "nobody" does not.
            Assert.True(new MqCensusSessionCore().OpenTrustedSession("admin", System.IO.Path.Combine(Harness.Folder, "census.db"), ""));
        }

        [Fact]
        public void BuiltSqlCarriesValuesAsParameters()
        {
            SQLStatementBuilder query = new SQLStatementBuilder();
            query.SelectAll("tblAssets");
            // The quoted text becomes parameter @p0 rather than part of the SQL. The query
            // therefore matches no records, even after a record with serial number S1 is created.
            query.AddEqualCondition(Asset.DtsFields.SerialNumber, "x' OR '1'='1");
            Assert.Equal("SELECT * FROM [tblAssets] WHERE [SerialNumber] = @p0", query.ToString());
            VNProject assets = Harness.Open().OpenProject("Assets");
            FieldValueCollection values = new FieldValueCollection(assets);
            values.Add(Asset.DtsFields.SerialNumber, "S1");
            assets.Records.Create(values);
            Assert.Empty(assets.Records.GetIDs(query));
        }
    }
}
