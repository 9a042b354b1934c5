using System.Collections.Generic;
using System.Linq;

namespace Entities.Request
{
    public class ValidationResult
    {
        public List<string> Messages { get; } = new List<string>();
        public bool IsOk => Messages.Count == 0;
    }

    /// <summary>A request of a census user on a project; refused without user name or project.</summary>
    public class ProjectRequest
    {
        public string UserName { get; set; }
        public string ProjectName { get; set; }

        public ValidationResult Validate()
        {
            ValidationResult result = new ValidationResult();
            if (string.IsNullOrWhiteSpace(UserName)) result.Messages.Add("UserName is required.");
            if (string.IsNullOrWhiteSpace(ProjectName)) result.Messages.Add("ProjectName is required.");
            return result;
        }
    }

    /// <summary>Finds the records at a location, given by its name or ID.</summary>
    public class FindIdRequest : ProjectRequest
    {
        public string Location { get; set; }
    }

    /// <summary>Field values are keyed by field name or field ID.</summary>
    public class RecordFieldsRequest : ProjectRequest
    {
        public int RecordId { get; set; }
        public Dictionary<string, string> fieldValues { get; set; }
    }
}

namespace Entities.Response
{
    public class FindIdResponse
    {
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}

namespace ServiceCensusCore.RequestEntities
{
    public class FieldSimple
    {
        public int ID { get; set; }
        public string Caption { get; set; }
    }

    public class DtsRecordAdd
    {
        public Dictionary<string, string> FieldValues { get; set; }
    }

    /// <summary>Assets added in bulk: the shared values ("ID=value&amp;..."), and one CSV row of unique field values per line.</summary>
    public class AddAssetItems
    {
        public string CommonFieldVals { get; set; }
        public List<FieldSimple> UniqueFields { get; set; }
        public string UniqueFieldVals { get; set; }
    }

    public class AddAssetsResponse
    {
        public class AddAssetResult
        {
            public string ErrorMsg { get; set; }
            public string FailedVals { get; set; }
        }

        public List<AddAssetResult> Errors { get; set; }
    }

    /// <summary>RecordIDs is a comma-separated list.</summary>
    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public string UserID { get; set; }
        public string RecordIDs { get; set; }
    }

    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int FieldTemplate { get; set; }

        public override string ToString() => $"QueryID={QueryID}, LayoutID={LayoutID}, SortID={SortID}, FieldTemplate={FieldTemplate}";
    }

    public class FindDtsRecordRequest
    {
        public string MatchKey { get; set; }
        public int[] SearchInFields { get; set; }
        public int LayoutID { get; set; }
    }
}
