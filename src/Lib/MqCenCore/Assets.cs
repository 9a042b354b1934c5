/*
 * Offers asset-side operations on a census session. These find records by location, create assets
 * or allocate them to a person, and read selected field values of an asset. WebSessionProxy keeps
 * one census session per signed-in ASP.NET session. It opens that session on first use and closes
 * its connection at the end of each request.
 */
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class VNIssueFinder
    {
        MqCensusSessionCore _session;

        /// <summary>
        /// Must be called before FindRecordByLocation, which uses _session.
        /// </summary>
        public void Initialize(MqCensusSessionCore session) => _session = session;

        /// <summary>The IDs of the project's records whose Location is the request's location.</summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            VNProject project = _session.OpenProject(request.ProjectName);
            // A numeric location, e.g. "12", is used directly as the choice ID. A name is
            // converted to its Location choice ID.
            int location = request.Location.IsNumeric() ? request.Location.IfNullL() : project.Fields.ConvertToChoiceID(Asset.DtsFields.Location, request.Location);
            SQLStatementBuilder query = new SQLStatementBuilder();
            query.AddEqualCondition(Asset.DtsFields.Location, location);
            return new OperationResult<FindIdResponse> { Data = new FindIdResponse { IdCollection = project.Records.GetIDs(query).ToList() } };
        }
    }

    public class AssetCreator
    {
        readonly VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>A new asset of that type with the values; its ID.</summary>
        public int Create(int assetType, FieldValueCollection values)
        {
            // Adds AssetType to the caller's collection, so the passed collection is changed.
            values.Add(Asset.DtsFields.AssetType, assetType);
            return _project.Records.Create(values);
        }
    }

    public class AssetAllocator
    {
        /// <summary>A new asset of that type allocated to that person; its ID.</summary>
        public int Allocate(int assetType, int person, VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            values.Add(Asset.DtsFields.Allocated_To_Person, person);
            return new AssetCreator(project).Create(assetType, values);
        }
    }

    /// <summary>Where assets are added: the session's asset project.</summary>
    public class AddAssetConfig
    {
        readonly MqCensusSessionCore _session;

        public VNProject AssetsProject { get; private set; }

        public AddAssetConfig(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// AssetsProject stays null until Load runs.
        /// </summary>
        public void Load() => AssetsProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
    }

    public class MqIssueManager
    {
        readonly MqCensusSessionCore _session;

        public MqIssueManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The asset's values of the fields named in "ID=value;ID=value", in the same form.</summary>
        public string GetInfo(int recordID, string fieldValsIDs)
        {
            DtsRecord record = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(recordID);
            // Only the ID before each '=' is used. "3=;7=abc;x=1" gives [3, 7]; entries whose ID
            // is not positive are dropped.
            int[] ids = fieldValsIDs.Split(';').Select(item => item.Split('=')[0].IfNullL()).Where(id => id > 0).ToArray();
            // An unknown record gives "".
            return record == null ? "" : record.GetFieldValues(ids).ToStringIDs();
        }
    }

    /// <summary>The census session of the signed-in user, kept in the ASP.NET session; its database connection is released at the end of each request.</summary>
    public static class WebSessionProxy
    {
        const string KEY = "CensusSession";

        public static MqCensusSessionCore Get(HttpRequestBase request)
        {
            HttpContextBase context = request.RequestContext.HttpContext;
            // Anonymous requests, or requests without session state, get no census session.
            if (!request.IsAuthenticated || context.Session == null) return null;
            MqCensusSessionCore session = context.Session[KEY] as MqCensusSessionCore;
            // A stored session whose Store is null is replaced by a newly opened one.
            if (session == null || session.Store == null)
            {
                session = new MqCensusSessionCore();
                VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // Opens as the signed-in user, with the database file and key from the service
                // logon file. On failure nothing is stored and null is returned.
                if (!session.OpenTrustedSession(context.User.Identity.Name, logon.CenSessionFile, logon.CenSessionKey)) return null;
                context.Session[KEY] = session;
            }
            return session;
        }

        /// <summary>
        /// Closes the stored session but leaves it in the ASP.NET session, so Get finds the same
        /// object on the next request.
        /// </summary>
        public static void OnEndRequest(HttpRequestBase request) => (request.RequestContext.HttpContext.Session?[KEY] as MqCensusSessionCore)?.CloseSession();

        public static void CloseAll(HttpSessionState session)
        {
            (session[KEY] as MqCensusSessionCore)?.CloseSession();
            // Unlike OnEndRequest, also removes the object, so the next Get builds a new session.
            session.Remove(KEY);
        }
    }
}
