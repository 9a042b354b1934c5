/*
 * Exposes MVC endpoints that find, add, update, confirm, delete and list records in census
 * projects. FindRecordsByLocation and UpdateFields open a trusted session from the service logon
 * file and end it with CloseSession. The other actions take the per-request session from
 * WebSessionProxy.Get and release it with WebSessionProxy.OnEndRequest. Many actions act only when
 * the project's TemplateID is Resources, and the record lookups go through FindFirst, which sends
 * Users and Resources projects to their own search helpers. Caught exceptions are logged through
 * MqEventLog, and most actions also return them as InvalidInputs error codes in an
 * OperationResult.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Configuration;
using System.Collections.Generic;

using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;

using MqCenCore;
using VNDBUtils;
using DtsRecord = MqCenCore.DtsRecord;
using Google.Apis.Admin.Directory.directory_v1;
using Entities.Common;

using Entities.Response;

using Entities.Request;
using Entities;

using MqUtilsNET;
using System.Linq;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
    public class ServiceCoreController : Controller
    {
        /// <summary>
        /// Upper bound on rows for GetList: it is assigned to DataListInfo.TopN, so one list
        /// request returns at most 500 records whatever the query matches.
        /// </summary>
        private const int MAX_RECORDS_LIST = 500;
        

        public ServiceCoreController()
        {
        }


        [Route("Resources/FindRecordsByLocation")]
        [HttpPost]
        [Authorize]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            // This result is replaced by the finder's result only when the trusted session opens
            // and the project uses the Resources template; otherwise the client gets it as
            // constructed here.
            var operationResult = new OperationResult<FindIdResponse>();
            Dictionary<string, string> recordsCache = new Dictionary<string, string>();
            try
            {

               
                // Validate is called a second time in the else branch, only to read its Messages
                // for the error code.
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore mqSession = new MqCensusSessionCore();
                    // The logon info file supplies CenSessionFile, which is combined with the
                    // authenticated user name to open a trusted session rather than using the
                    // per-request web session.
                    VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (mqSession.OpenTrustedSession(User.Identity.Name, logonFile.CenSessionFile, "YOUR_APP_TOKEN"))
                    {
                        VNProject project = mqSession.OpenProject(request.ProjectName);
                        // The collection is created in the project's field context, so that the
                        // field IDs added below resolve against this project.
                        FieldValueCollection fieldVals = new FieldValueCollection(project);
                        if (project.TemplateID == VNProject.ProjTemplate.Resources)
                        {
                            // DateTime.Now is read once, so every record updated in the loop below
                            // gets the same LastAudit value.
                            fieldVals.Add(Asset.DtsFields.LastAudit, DateTime.Now);

                            VNIssueFinder finder = new VNIssueFinder();
                            // The finder must be initialized with the session's application object
                            // before FindRecordByLocation is called.
                            finder.Initialize(mqSession.CenSessionApp);

                            // The finder's result replaces operationResult as a whole, so Result,
                            // ErrorCodes and the id list sent to the client all come from the
                            // finder.
                            operationResult = finder.FindRecordByLocation(request);
                            
                            
                            // Records are fetched and updated one at a time. An exception part way
                            // through jumps to the catch, and records already updated keep their
                            // new LastAudit.
                            foreach (object recId in operationResult.Data.IdCollection)
                            {
                                DtsRecord rec = project.Records.GetRecord(recId.IfNullL());
                                rec.Update(fieldVals);
                            }
                        }
                    }
                    // CloseSession runs whether or not OpenTrustedSession succeeded, but only on
                    // the validated path.
                    mqSession.CloseSession();
                }
                else
                {
                    operationResult.Result = false;
                    // Validation messages are reported under the InvalidInputs error id.
                    operationResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, request.Validate().Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                operationResult.Result = false;
                // Exceptions are also reported under InvalidInputs, with the exception message as
                // the detail.
                operationResult.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, ex.Message);
            }

            // DenyGet means the JSON is served only in response to a POST, which matches the
            // HttpPost attribute.
            return Json(operationResult, JsonRequestBehavior.DenyGet);
        }

        [Route("Resources/UpdateFields")]
        [HttpPost]
        [Authorize]
        public OperationResult UpdateFields(RecordFieldsRequest request)
        {
            var response = new OperationResult();
            try
            {
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore mqSession = new MqCensusSessionCore();
                    VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (mqSession.OpenTrustedSession(User.Identity.Name, logonFile.CenSessionFile, "YOUR_APP_TOKEN"))
                    {
                        VNProject usrProject = mqSession.OpenProject(request.ProjectName);
                        DtsRecord rec = usrProject.Records.GetRecord(request.RecordId);
                        // Starts from what FieldValuesToSave returns for the record and adds the
                        // request's values to it. response.Result then carries the boolean that
                        // Update returns.
                        FieldValueCollection fields = rec.FieldValuesToSave();
                        fields.Add(request.fieldValues);
                        response.Result = rec.Update(fields);
                    }
                    // As in FindRecordsByLocation, the session is closed on the validated path
                    // even when the trusted open failed.
                    mqSession.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, ex.Message);
            }
            return response;
        }



        /// <summary>
        /// Returns the id produced by AssetAllocator.Allocate. It stays 0 when there is no session,
        /// when the project is not Resources, when the asset type or allocated-to person is
        /// missing, or when an exception is thrown before allocation.
        /// </summary>
        [HttpPost]
        public int Add(string project, RequestEntities.DtsRecordAdd request)
        {
            int id = 0;

            try
            {
                MqEventLog.LogInformation("In Add, proj =" + project);
                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                if (session != null)
                {
                    VNProject p = session.OpenProject(project);
                    FieldValueCollection vals = new FieldValueCollection(p);
                    // The request's field values are loaded into the project-bound collection so
                    // that the asset type and person can be read from it, and all of the values
                    // can be written later.
                    vals.Add(request.FieldValues);

                    if (p.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        // Both the AssetType and the Allocated_To_Person values must be present;
                        // their ValueL numbers are what the allocator receives.
                        FieldValue type = vals.Get(Asset.DtsFields.AssetType);
                        FieldValue person = vals.Get(Asset.DtsFields.Allocated_To_Person);
                        if (type != null)
                        {
                            if (person != null)
                            {
                                AssetAllocator creator = new AssetAllocator();
                                id = creator.Allocate(type.ValueL, person.ValueL, p);
                                // Only a positive id counts as a created record; the full set of
                                // submitted values is then written onto that record.
                                if ( id > 0)
                                {
                                    DtsRecord rec = p.Records.GetRecord(id);
                                    rec.Update(vals);
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("Add asset failed because there was no allocated to person " + vals.ToStringIDs());
                            }
                        }
                        else
                        {
                            MqEventLog.LogWarning("Add asset failed because there was no asset type " + vals.ToStringIDs());
                        }
                        
                    }

                    // OnEndRequest is reached only when a session was obtained, and only if no
                    // exception occurred earlier in the try.
                    WebSessionProxy.OnEndRequest(base.Request);
                }
                else
                {
                    MqEventLog.LogWarning("ServiceCore.Add failed to get session");
                }

             

            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
            

            return id;
        }



        /// <summary>
        /// Returns the result as a JSON string built by VNString.JSON_Serialize rather than as an
        /// ActionResult. For a project that is not Resources, the default OperationResult is
        /// serialized.
        /// </summary>
        [HttpPost]
        public string AddMultiple(string project, AddAssetItems items)
        {
            var operationResult = new OperationResult<AddAssetsResponse>();

            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                if (session != null)
                {
                    VNProject p = session.OpenProject(project);
                    if (p.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        operationResult = AddAssets(p, items);
                    }
                }

                // This call sits outside the null-session check, so it runs for every request that
                // reaches it without an exception.
                WebSessionProxy.OnEndRequest(base.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                operationResult.Result = false;
            }


            return VNString.JSON_Serialize(operationResult);
        }

        /// <summary>
        /// Creates one asset per non-empty line of UniqueFieldVals. Result starts as true and
        /// becomes false on the first failed line, but the loop keeps going, so a single response
        /// can report several failures.
        /// </summary>
        private OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, AddAssetItems assetItems)
        {
            var operationResult = new OperationResult<AddAssetsResponse>();
            operationResult.Data = new AddAssetsResponse();
            operationResult.Result = true;

            try
            {

                AddAssetConfig cfg = new AddAssetConfig(assetsProject.Session);
                cfg.Load();

                // The builder receives the common field values and the unique-field definition;
                // GetFieldValues then turns one text line into the field collection for one asset.
                MultiDtsRecord builder = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals, assetItems.UniqueFields);
                // Splits on "\n" or "\r\n" and drops empty entries. For example, "A1\r\nA2\n\nA3"
                // yields A1, A2, A3, so blank lines are skipped and do not count as failures.
                string[] strUniqueValues = assetItems.UniqueFieldVals.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in strUniqueValues)
                {
                    FieldValueCollection fVals = builder.GetFieldValues(str);
                    MqEventLog.LogInformation("Call create asset with " + fVals.ToStringIDs());


                    int recId;
                    string errorMsg;
                    // Failure is decided by CreateAsset's error message, not by the returned id:
                    // an empty message counts as success.
                    recId = CreateAsset(fVals, assetsProject, out errorMsg);
                    if (errorMsg != "")
                    {
                        operationResult.Result = false;
                        AddAssetsResponse.AddAssetResult errResult = new AddAssetsResponse.AddAssetResult();
                        errResult.ErrorMsg = errorMsg;
                        // The raw input line is kept with the error, so the caller can tell which
                        // row failed.
                        errResult.FailedVals = str;

                        if (operationResult.Data.Errors == null)
                        {
                            // The Errors list is created only on the first failure, so a fully
                            // successful batch leaves Errors null.
                            operationResult.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        operationResult.Data.Errors.Add(errResult);
                    }


                }



            }
            catch (Exception ex)
            {
                // An exception here, outside CreateAsset's own handler, stops processing of the
                // remaining lines. Errors collected before it are still returned.
                MqEventLog.LogError(ex);
                operationResult.Result = false;
            }

            return operationResult;
        }


        /// <summary>
        /// Returns the id from AssetCreator.Create, or 0. errorMsg is set to "" at entry and
        /// changed only on failure, and callers test it to detect success.
        /// </summary>
        private int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            int createdAssetId = 0;
            errorMsg = "";
            try
            {
                string strAssetType = fieldValues.GetValueS(Asset.DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + strAssetType);

                // Converts the asset type text into the choice ID of the AssetTypeFull field.
                int iAssetType = assetsProject.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, strAssetType);
                MqEventLog.LogInformation("iAssetType=" + iAssetType);

                // When the conversion returns -5555 and the text is numeric, the text itself is
                // taken as the type. For example, "42", which is not a choice label, becomes type
                // 42.
                if (iAssetType == -5555 && strAssetType.IsNumeric())
                {
                    iAssetType = strAssetType.IfNullL();
                }


                // Only a positive type ID leads to creation; zero or negative values return the
                // "No Asset Type found." message.
                if (iAssetType > 0)
                {
                    AssetCreator creator = new AssetCreator(assetsProject);
                    createdAssetId = creator.Create(iAssetType, fieldValues);

                }
                else
                {
                    errorMsg = "No Asset Type found.";
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // An exception is reported through errorMsg, so AddAssets records it against the
                // current line and carries on with the next one.
                errorMsg = ex.Message;
            }

            return createdAssetId;
        }

        [Route("Resources/GetConfigurationSettings")]
        [HttpPost]
        public OperationResult<string> GetConfigurationSettings(RecordFieldsRequest request)
        {
            var response = new OperationResult<string>();
            
            try
            {
                if (request.Validate().IsOk)
                {
                    // Uses the per-request web session rather than a trusted session, and releases
                    // it only on the validated path that completes without an exception.
                    MqCensusSessionCore mqSession = WebSessionProxy.Get(base.Request);
                    VNProject usrProject = mqSession.OpenProject(request.ProjectName);
                    FieldValueCollection fields = new FieldValueCollection(usrProject);
                    DtsRecord rec = usrProject.Records.GetRecord(request.RecordId);
                    MqIssueManager mgr = new MqIssueManager(mqSession);
                    fields.Add(request.fieldValues);
                    // Data is the text returned by MqIssueManager.GetInfo for the record id and
                    // the ID string of the request's field values.
                    response.Data = mgr.GetInfo(request.RecordId, fields.ToStringIDs());

                    WebSessionProxy.OnEndRequest(base.Request);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, ex.Message);
            }
            return response;
        }


        [HttpPost]
        public OperationResult<string> DeleteBatch(DtsRecordBatchRequest request)
        {
            var response = new OperationResult<string>();

            try
            {
                // Logs the project, the requesting user and the record ids before deleting;
                // request.UserID is used only in this log line.
                MqEventLog.LogInformation($"ServiceCoreController.DeleteBatch, Deleting records from Project:{request.Project}" + 
                                            $"\n Deleted by user:{request.UserID}" +
                                            $"\nRecords to delete:{request.RecordIDs}");
                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                VNProject project = session.OpenProject(request.Project);
                // RecordIDs is passed unchanged to Records.Delete, which decides how the batch is
                // interpreted.
                project.Records.Delete(request.RecordIDs);

                WebSessionProxy.OnEndRequest(base.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, ex.Message);
            }
            return response;

        }

        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            var response = new OperationResult<string>();

            try
            {

                MqEventLog.LogInformation($"ServiceCoreController.UserConfirmation, Confirming records of Project:{request.Project} by user:{request.UserID}\nRecords to confirm:{request.RecordIDs}");

                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                VNProject project = session.OpenProject(request.Project);

                if (project.TemplateID == VNProject.ProjTemplate.Resources)
                {
                    FieldValueCollection fValues = new FieldValueCollection(project);
                    // LastAudit and User_Confirmation are each set from their own DateTime.Now
                    // read. Records.Update then writes both values to every listed record in one
                    // call.
                    fValues.Add(Asset.DtsFields.LastAudit, System.DateTime.Now);
                    fValues.Add(Asset.DtsFields.User_Confirmation, System.DateTime.Now);

                    project.Records.Update(request.RecordIDs, fValues);
                    // Result is set to true only for Resources projects; other templates return
                    // the response untouched.
                    response.Result = true;
                }

                WebSessionProxy.OnEndRequest(base.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.InvalidInputs, ex.Message);
            }
            return response;

        }


        /// <summary>
        /// Returns the raw JSON text from Records.GetJSON. The content is an empty string when the
        /// project is null or the query id does not exist, and the exception message when an
        /// exception occurs.
        /// </summary>
        [HttpGet]
        [Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            string jsonStr = "";
            try
            {
                MqEventLog.LogInformation($"Getting list for Project:{project}\nRequest:{request.ToString()}");
                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                VNProject proj = session.OpenProject(project);
                if (proj != null && proj.Queries.Exists(request.QueryID))
                {

                    DataListInfo info = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID);
                    // A FieldTemplate of 0 keeps DataListInfo's own column template; any other
                    // number is cast directly to FieldAliasTemplateEnum.
                    if (request.FieldTemplate != 0)
                    {
                        info.FieldColumnsTemplate = (MqCenCore.MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                    }
                    info.TopN = MAX_RECORDS_LIST;
                    jsonStr = proj.Records.GetJSON(info);
                }

                WebSessionProxy.OnEndRequest(base.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                jsonStr = ex.Message;
            }
            return Content(jsonStr);
        }

        /// <summary>
        /// Search the record match the specified UserInput and return the result with JSONPropertyMapping set to User_Input.
        /// This controller method will be used by the control present in the search box on the main view for all projects.
        /// </summary>
        /// <param name="project">Project name</param>
        /// <param name="matchKey">User input used to search record</param>
        /// <returns>return the result with JSONPropertyMapping set to User_Input</returns>
        [HttpGet]
        public ActionResult FindFirstUserInput(string project, string matchKey)
        {
            // SearchInFields is left unset, so the template helpers fall back to their default
            // search field lists.
            RequestEntities.FindDtsRecordRequest request = new RequestEntities.FindDtsRecordRequest();
            request.MatchKey = matchKey;
            return FindFirst(project, request);
        }

        
        [HttpGet]
        public ActionResult Get(string project, string id)
        {

            // Get, like GetFromRequest, limits the search to the ID field. Because SearchInFields
            // is then non-empty, the helpers' default field lists are bypassed.
            RequestEntities.FindDtsRecordRequest request = new RequestEntities.FindDtsRecordRequest();
            request.MatchKey = id;
            request.SearchInFields = new int[] { (int)VNDBUtils.DtsFieldDef.FieldID.ID }; //only include the ID field, so we're specify the user input
            return FindFirst(project, request);
        }

        [HttpPost]
        public ActionResult GetFromRequest(string project, RequestEntities.FindDtsRecordRequest request)
        {
            // A null request body returns a null ActionResult, and FindFirst is not called.
            ActionResult returnResult = null;
            if (request != null)
            {
                request.SearchInFields = new int[] { (int)VNDBUtils.DtsFieldDef.FieldID.ID }; //only include the ID field, so we're specify the user input
                returnResult = FindFirst(project, request);
            }

            return returnResult;
        }

        [HttpPost]
        public ActionResult FindFirst(string project, RequestEntities.FindDtsRecordRequest request)
        {
            // This "Invalid request" content is what the caller gets when the template has no
            // helper, when no record matches, or when an exception is thrown.
            ActionResult returnResult = Content("Invalid request");
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(base.Request);
                // If project converts through IfNullL to a value above zero, the project is looked
                // up by that number; otherwise it is looked up by name.
                int projID = project.IfNullL();
                VNProject proj;
                if (projID > 0)
                {
                    proj = session.Projects.Get(projID);
                }
                else
                {
                    proj = session.Projects.Get(project);
                }

                FieldValueCollection rec = null;
                // Only the Users and Resources templates have lookup helpers; any other template
                // leaves rec null.
                switch (proj.TemplateID)
                {
                    case VNProject.ProjTemplate.Users:
                        rec = GetDtsRecordInfo_Users(proj, request);
                        break;
                    case VNProject.ProjTemplate.Resources:
                        rec = GetDtsRecordInfo_Resources(proj, request);
                        break;
                }

                if (rec != null)
                {
                    MqEventLog.LogInformation("Record: " + rec.ToStringIDs());
                    // Values are serialized with the User_Input property mapping. AllowGet is
                    // needed because the GET actions Get and FindFirstUserInput return this
                    // result.
                    object jsonObj = rec.ToJSON(VNDBUtils.DtsFieldDef.JSONPropertyMapping.User_Input);
                    returnResult = Json(jsonObj, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    MqEventLog.LogInformation("No match found for: " + request.MatchKey);
                }

                WebSessionProxy.OnEndRequest(base.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }

            return returnResult;
        }

        /// <summary>
        /// Returns the field IDs of the list layout named by request.LayoutID if that layout
        /// exists, and otherwise the defaults passed in. For example, with no matching layout, the
        /// caller's default list is returned unchanged.
        /// </summary>
        private int[] GetLayoutFields(VNProject proj, RequestEntities.FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            ListLayout layout = proj.ListLayouts.Get(request.LayoutID);
            if (layout != null)
            {
                defaultFieldIDs = layout.GetFieldIDs();
            }
            return defaultFieldIDs;
        }

        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, RequestEntities.FindDtsRecordRequest request)
        {
            FieldValueCollection fieldVals = null;
            // The configuration name picks the default search fields: when it contains "edu"
            // (case-sensitive), Lunch_ID is searched first, ahead of the common list.
            string customerName = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MyCenConfigurationName);
            int[] searchInFields;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                searchInFields = request.SearchInFields;
            }
            else if (customerName.Contains("edu"))
            {
                searchInFields = new int[] {UserAccount.DtsFields.Lunch_ID.ID,UserAccount.DtsFields.EmployeeID.ID,
                        UserAccount.DtsFields.Email_1.ID,
                        UserAccount.DtsFields.Full_Name.ID,
                        UserAccount.DtsFields.UserName.ID,
                        UserAccount.DtsFields.ID.ID};
            }
            else
            {
                searchInFields = new int[] {UserAccount.DtsFields.EmployeeID.ID,
                        UserAccount.DtsFields.Email_1.ID,
                        UserAccount.DtsFields.Full_Name.ID,
                        UserAccount.DtsFields.UserName.ID,
                        UserAccount.DtsFields.ID.ID};
            }


            // Returns the first record whose value in any of the listed fields matches MatchKey,
            // or null.
            DtsRecord rec = proj.Records.FindFirstWithAnyKey(request.MatchKey, searchInFields);
            if (rec != null)
            {
                bool origReturnIDs = rec.GetChoiceFieldValueAsID;
                // Switching GetChoiceFieldValueAsID off makes choice fields come back as their
                // text rather than their IDs. The original setting is restored once the values are
                // read.
                rec.GetChoiceFieldValueAsID = false;

                int[] defaultFieldIDs = new int[] {
                        UserAccount.DtsFields.ID.ID,
                        UserAccount.DtsFields.Full_Name.ID,
                        UserAccount.DtsFields.UserName.ID,
                        UserAccount.DtsFields.Email_1.ID,
                        UserAccount.DtsFields.EmployeeID.ID,
                        UserAccount.DtsFields.First_Name.ID,
                        UserAccount.DtsFields.Last_Name.ID,
                        UserAccount.DtsFields.Grade_Level.ID,
                        UserAccount.DtsFields.Homeroom_Teacher.ID,
                        UserAccount.DtsFields.Location.ID,
                        UserAccount.DtsFields.Category.ID,
                        UserAccount.DtsFields.DisplayPic.ID
                };

                // Users lookups honour request.LayoutID through GetLayoutFields; the Resources
                // lookup below always uses its fixed list.
                int[] fieldIDLists = GetLayoutFields(proj, request, defaultFieldIDs);
                
                fieldVals = rec.GetFieldValues(fieldIDLists);
                rec.GetChoiceFieldValueAsID = origReturnIDs;
            }

            return fieldVals;
        }

        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, RequestEntities.FindDtsRecordRequest request)
        {
            FieldValueCollection fieldVals = null;
            int[] searchInFields;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                searchInFields = request.SearchInFields;
            }
            else
            {
                // Assets are found by ID, SerialNumber or AssetTag when the request does not name
                // any search fields.
                searchInFields = new int[] {Asset.DtsFields.ID.ID,Asset.DtsFields.SerialNumber.ID,
                        Asset.DtsFields.AssetTag.ID};
            }


            DtsRecord rec = proj.Records.FindFirstWithAnyKey(request.MatchKey, searchInFields);
            if (rec != null)
            {
                bool origReturnIDs = rec.GetChoiceFieldValueAsID;
                rec.GetChoiceFieldValueAsID = false;

                int[] defaultFieldsIDs = new int[] {
                        Asset.DtsFields.ID.ID,
                        Asset.DtsFields.Name.ID,
                        Asset.DtsFields.SerialNumber.ID,
                        Asset.DtsFields.AssetType.ID,
                        Asset.DtsFields.AssetTag.ID,
                        Asset.DtsFields.Location.ID,
                        Asset.DtsFields.Model.ID,
                        Asset.DtsFields.Manufacturer.ID
                };

                // The values come from this fixed field list; request.LayoutID is not consulted
                // here.
                fieldVals = rec.GetFieldValues(defaultFieldsIDs);
                rec.GetChoiceFieldValueAsID = origReturnIDs;
            }

            return fieldVals;
        }
        

    }
}
