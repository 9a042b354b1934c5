/*
 * Connects census asset and user records to the Google directory through GSuiteClient. Most
 * actions open a trusted census session with the service logon file and read an asset record. The
 * record's integration source picks the integration that OpenDirectoryService opens, and only then
 * is the device updated, disabled or moved, after which the session is closed. The sync actions go
 * through the private async Sync, which loops over integration records, opens the directory for
 * each, and hands the client to the synchronous Sync overload. Results come back as a
 * StandardResponse, or as a redirect or JSON built from one, and exceptions are logged rather than
 * rethrown in most actions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1.Data;

using GSuiteAPI;
using MqUtilsNET;
using MqCenCore;
using MqCenCore.WebRequestEntity;
using ServiceCensusCore.RequestResponseEntities;
using ServiceCensusCore.ActionFilters;

namespace ServiceCensusCore.Controllers
{
    public class GSuiteController : Controller
    {
        const string ApplicationName = "BRAVOVIO";
        private const string QRY_STR_SIMULATION_MODE = "sim";

        /// <summary>
        /// Runs an asset sync through the async Sync, where an id of 0 means every integration
        /// record and any other value means only that record.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> SyncDevices(int id)
        {
            ActionResult result = null;
            // A true Result redirects to the index view; otherwise the browser goes to the
            // response's Redirect, which is either the session failure page or the redirect from
            // an integration whose directory service did not open.
            StandardResponse response = await Sync(id, ImportRule.ImportEntityType.Assets);
            if (response.Result)
                result = RedirectToAction(nameof(IndexAsync), "GSuite");
            else
                result = Redirect(response.Redirect);

            return result;

        }

        /// <summary>
        /// Sync devices and users.
        /// </summary>
        private void Sync(GSuiteClient gClient, params ImportRule.ImportEntityType[] syncEntities)
        {
            // When both kinds are requested, users are synced before devices. An exception from
            // SyncUsers skips SyncDevices, because both calls share this try block.
            try
            {
                //Sync users
                if (Array.Exists(syncEntities, e => e == ImportRule.ImportEntityType.Users))
                    gClient.SyncUsers();

                //Sync devices
                if (Array.Exists(syncEntities, e => e == ImportRule.ImportEntityType.Assets))
                    gClient.SyncDevices();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller's StandardResponse keeps
                // whatever it already held, usually "Sync done.".
                MqEventLog.LogError(ex);
            }
        }

        [HttpGet]
        public async Task<ActionResult> ChomeOSDevicesToXML()
        {
            // Delegates to SyncDevices with id 0, so devices from every integration record are
            // synced and the same index or failure redirect comes back.
            ActionResult result = await SyncDevices(0);
            return result;
        }

        // Step #1 Go to SSO bravovio login with a redirect to OID in the response
        public RedirectResult LogOn()
        {
            // Starts empty and is only filled from the default logon URL; if GetDefaultLogonURL
            // throws, the redirect is built from this empty value.
            string redirectURL = "";
            try
            {
                redirectURL = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);
                MqEventLog.LogInformation("Redirect to:" + redirectURL,
                    MqEventLog.EventLogLevel.Debug, "LogOn",
                    @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

                GSuiteClient gClient = new GSuiteClient();
                // The logon details handed to the portal sign-in are read from the incoming
                // request by the Google client.
                ExternalLogonInfo gLonInfo = gClient.GetLogonInfo(Request);

                ExternalLogon portalLogon = new ExternalLogon(Request);
                // Only a true return from SignIn appends logonURL to the default logon URL; on
                // false, the browser goes to the default URL alone.
                if (portalLogon.SignIn(gLonInfo, out string logonURL)) // If error, this function return an url to display the error
                    redirectURL += logonURL;

            }
            catch (Exception ex)
            {
                // Any failure in building the URL or signing in is only logged; the redirect still
                // happens with whatever redirectURL held at that point.
                MqEventLog.LogError(ex);
            }

            return Redirect(redirectURL);
        }

        // GET: /GSuite/
        [HttpGet]
        public ActionResult IndexAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Renders the default view for this action. The cancellation token parameter is
                // not read.
                return View();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        [HttpPost]
        [Authorize]
        public async Task<StandardResponse> UpdateDevicesOU(RequestSetDevicesOU request)
        {
            // Devices is null-checked only for this log text. The indexing further down has no
            // such check, so a null list throws there, is logged, and leaves the preset failure
            // response.
            MqEventLog.LogInformation(string
                .Concat("Move assset id:", request.Devices?.FirstOrDefault(), " to OU:", request.OU),
                MqEventLog.EventLogLevel.Debug, "UpdateDevicesOU",
                @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

            // This failure response is what the caller gets unless the OU update succeeds or the
            // directory open returns its own response.
            StandardResponse response = new StandardResponse();
            response.Result = false;
            response.Redirect = "/connect/GSuite/NotEnabled.htm";
            response.Message = "Problems synchronizing devices. See event log for more information.";

            try
            {
                //this is designed to be run by a signed-in site admin ([Authorize]).  We need to open a trusted connection and grant 
                //account is acting as the data.
                var gClient = new GSuiteClient();
                // The service logon file supplies the user and session file that the trusted
                // census session is opened with.
                var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore _censusSess = new MqCensusSessionCore();

                _censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>");
                // Only the first entry of Devices is used, so a request listing several assets
                // moves just one. An id of 0 or less skips all Google work and returns the preset
                // failure.
                int assetID = request.Devices[0].IfNullL();

                if (assetID > 0)
                {
                    DtsRecord assetRecord = _censusSess.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID);
                    if (assetRecord != null)
                    {
                        // The asset's integration source field selects which integration record
                        // OpenDirectoryService opens, so the update goes to the directory the
                        // asset belongs to.
                        int recIntegrationID = assetRecord.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                        var openResult = await gClient.OpenDirectoryService(_censusSess, this, recIntegrationID);
                        if (openResult.Result)
                        {
                            // The ExternalID field holds the identifier sent to Google, wrapped in
                            // a one-element array for UpdateDevicesOU.
                            var googleDevices = assetRecord.GetFieldValueS(Asset.DtsFields.ExternalID);
                            MqEventLog.LogInformation(string.Concat(@"Directory Service opened, setting Google devices:", googleDevices,
                                " to OU:", request.OU),
                                MqEventLog.EventLogLevel.Debug, "UpdateDevicesOU",
                                @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

                            if (gClient.UpdateDevicesOU(new string[] { googleDevices }, request.OU))
                            {
                                response.Result = true;
                                response.Redirect = "";
                                response.Message = "OUs updated";
                            }
                        }
                        else
                        {
                            // On a failed open, the caller receives that call's StandardResponse,
                            // including its redirect, instead of the preset failure.
                            response = openResult;
                        }
                        gClient = null;
                    }
                    assetRecord = null;
                }
                // The census session is closed whether or not the asset was found. On an exception
                // this line is skipped.
                _censusSess.CloseSession();
                _censusSess = null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        [HttpPost]
        [Authorize]
        public async Task<StandardResponse> OnLostDevices(RequestSetDevicesOU request)
        {
            // Same preset failure response as UpdateDevicesOU; it is replaced only on a successful
            // disable or move, or by a failed directory open.
            StandardResponse response = new StandardResponse();
            response.Result = false;
            response.Redirect = "/connect/GSuite/NotEnabled.htm";
            response.Message = "Problems synchronizing devices. See event log for more information.";

            try
            {
                // Unlike UpdateDevicesOU, Devices[0] is read inside the try here, so a null or
                // empty list is caught and logged.
                MqEventLog.LogInformation(string
                    .Concat("For assset id:", request.Devices[0]),
                    MqEventLog.EventLogLevel.Debug, "OnLostDevices",
                    @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

                //this is designed to be run by a signed-in site admin ([Authorize]).  We need to open a trusted connection and grant 
                //account is acting as the data.
                var lostDeviceAssetID = request.Devices[0].IfNullL();

                if (lostDeviceAssetID > 0)
                {
                    var gClient = new GSuiteClient();
                    var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    MqCensusSessionCore _censusSess = new MqCensusSessionCore();

                    // Unlike UpdateDevicesOU, the trusted-session result is checked. A failed open
                    // leaves the preset failure response but still reaches CloseSession.
                    if (_censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>"))
                    {
                        DtsRecord assetRecord = _censusSess.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(lostDeviceAssetID);
                        if (assetRecord != null)
                        {
                            int recIntegrationID = assetRecord.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                            var openResult = await gClient.OpenDirectoryService(_censusSess, this, recIntegrationID);
                            if (openResult.Result)
                            {
                                // The lost OU comes from the opened client, so it can differ per
                                // integration record.
                                var lostDeviceOU = gClient.LostOU();
                                var googleDevices = assetRecord.GetFieldValueS(Asset.DtsFields.ExternalID);
                                // An empty lost OU disables the device, and a non-empty one moves
                                // it there. For example, "" leads to DisableDevice(googleDevices),
                                // while "/Lost" leads to UpdateDevicesOU(new[] { googleDevices },
                                // "/Lost").
                                if (string.IsNullOrEmpty(lostDeviceOU))
                                {
                                    MqEventLog.LogInformation(string.Concat(@"Directory Service opened, disabling device:", googleDevices),
                                        MqEventLog.EventLogLevel.Debug, "OnLostDevices",
                                        @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

                                    if (gClient.DisableDevice(googleDevices))
                                    {
                                        response.Result = true;
                                        response.Redirect = "";
                                        response.Message = "Disabled";
                                    }
                                }
                                else
                                { 
                                    // This log line records the census asset id, while the disable
                                    // branch above logs the Google device identifier.
                                    MqEventLog.LogInformation(string.Concat(@"Directory Service opened, moving to the lost OU the device :", lostDeviceAssetID),
                                        MqEventLog.EventLogLevel.Debug, "OnLostDevices",
                                        @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

                                    if (gClient.UpdateDevicesOU(new string[] { googleDevices }, lostDeviceOU))
                                    {
                                        response.Result = true;
                                        response.Redirect = "";
                                        response.Message = "OU updated";
                                    }
                                }
                            }
                            else
                            {
                                // As in UpdateDevicesOU, a failed directory open passes its own
                                // response, with its redirect, straight back to the caller.
                                response = openResult;
                            }
                            gClient = null;
                        }
                        assetRecord = null;
                    }
                    _censusSess.CloseSession();
                    _censusSess = null;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        // Reset or create action, called from admin or Assets Import
        [HttpGet]
        [Authorize]
        public StandardResponse Reset(int integrationRecID)
        {
            // Success is reported as soon as gClient.Reset returns without throwing, since Reset's
            // outcome is not otherwise checked. A thrown exception keeps this failure response.
            StandardResponse result = new StandardResponse();
            result.Result = false;
            result.Redirect = "/connect/GSuite/NotEnabled.htm";
            result.Message = "See event log for more information.";

            try
            {
                //this is designed to be run by a signed-in site admin ([Authorize]).  We need to open a trusted connection and grant 
                //account is acting as the data.
                MqCensusSessionCore _censusSess = new MqCensusSessionCore();
                var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (_censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>"))
                {
                    var gClient = new GSuiteClient();
                    gClient.Reset(_censusSess, integrationRecID);

                    result.Result = true;
                    result.Redirect = "";
                    result.Message = "";
                }
                // Closes the session even when OpenTrustedSession returned false.
                _censusSess.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        [HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            // Syncs both assets and users for every integration record and returns the
            // StandardResponse as JSON. AllowGet is needed because this is a GET action.
            StandardResponse response = await Sync(0, ImportRule.ImportEntityType.Assets, ImportRule.ImportEntityType.Users);
            return Json(response, JsonRequestBehavior.AllowGet);
        }


        private async Task<StandardResponse> Sync(int onlyIntegrationRecID, params ImportRule.ImportEntityType[] syncEntities)
        {
            StandardResponse response = new StandardResponse();
            // Starts as success and is only overwritten by failures, so one failing integration
            // among several marks the whole call failed.
            response.Result = true;
            response.Redirect = "";
            response.Message = "Sync done.";

            try
            {
                var _censusSess = new MqCensusSessionCore();
                var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (_censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>"))
                {
                    //Get all ImportIntegration Table Records
                    var recordIds = (onlyIntegrationRecID == 0) ? GSuiteClient.GetIntegrationIDs(_censusSess) : new int[] { onlyIntegrationRecID };

                    foreach (int recIntegrationId in recordIds)
                    {

                        //Init a Service GSuite Client
                        var gClient = new GSuiteClient();

                        //Open the Connection with Google and check if the connection was succesful
                        var openResult = await gClient.OpenDirectoryService(_censusSess, this, recIntegrationId);
                        // With records 3 and 7, if 3 fails to open and 7 succeeds, 7 is still
                        // synced, but the returned response is 3's failure. A later failure
                        // replaces an earlier one.
                        if (openResult.Result)
                        {
                            //In case connection was successful, do the sync
                            Sync(gClient, syncEntities);
                        }
                        else
                        {
                            response = openResult;
                        }

                        gClient = null;
                    }
                }
                else
                {
                    // A trusted session that will not open yields the not-enabled failure, and no
                    // integration is touched.
                    response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };
                }

                _censusSess.CloseSession();
                _censusSess = null;
            }
            catch (Exception ex)
            {
                // An exception in this method leaves response as it was, which can still be the
                // initial "Sync done." success.
                MqEventLog.LogError(ex);
            }

            return response;
        }

        [Authorize]
        public async Task<ActionResult> UpdateDevice(AssetBase asset)
        {
            // There is no try block in this action, so exceptions from logging, the session or the
            // Google client reach MVC unhandled.
            MqEventLog.LogInformation(string
               .Concat("Updating asset id :", asset.ID, ", device in Google:", asset.ExternalID),
               MqEventLog.EventLogLevel.Debug, "UpdateDevice",
               @"V:\Main\Dlls\ServiceCensusCore\Controllers\GSuiteController.cs");

            // The default reply is a JSON success. It stays that way when the id is 0 or less,
            // when the asset record is missing, or when the trusted session does not open.
            ActionResult result = this.Json(new { Result = true, Redirect = false, Message = "Sync done." }, JsonRequestBehavior.AllowGet);
            
            MqCensusSessionCore _censusSess = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            
            if (_censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>"))
            {
                int assetID = asset.ID;
                if (assetID > 0)
                {
                    DtsRecord assetRecord = _censusSess.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID);
                    if (assetRecord != null)
                    {
                        int recIntegrationID = assetRecord.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                        GSuiteClient gClient = new GSuiteClient();
                        var openResult = await gClient.OpenDirectoryService(_censusSess, this, recIntegrationID);
                        if (openResult.Result)
                        {
                            // The return value of UpdateDevice is not read, so the JSON success
                            // stands whatever the Google call reports.
                            gClient.UpdateDevice(asset);
                        }
                        else
                        {
                            // A failed directory open switches the reply from JSON to a redirect
                            // using the open result's Redirect.
                            result = Redirect(openResult.Redirect);
                        }
                        gClient = null;

                    }
                }

            }
            _censusSess.CloseSession();
            return result;
        }


        [HttpPost]
        [Authorize]
        public async Task<StandardResponse> DeprovisionPendingDevices()
        {
            // Stays as this failure unless DeprovisionPendingDevices returns true.
            StandardResponse response = new StandardResponse();
            response.Result = false;
            response.Redirect = "/connect/GSuite/NotEnabled.htm";
            response.Message = "Problems synchronizing devices. See event log for more information.";

            try
            {
                //this is designed to be run by a signed-in site admin ([Authorize]).  We need to open a trusted connection and grant 
                //account is acting as the data.
                var gClient = new GSuiteClient();
                var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore _censusSess = new MqCensusSessionCore();

                if (_censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>"))
                {
                    // The session is assigned directly instead of calling OpenDirectoryService.
                    // The client call receives this controller and works from the session it was
                    // given.
                    gClient.Session = _censusSess;
                    if (gClient.DeprovisionPendingDevices(this))
                    {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "Deprovisioned";
                    }
                }
                // Closes the session regardless of whether it opened or any devices were
                // deprovisioned.
                _censusSess.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        // Sincronice all Users
        [HttpGet]
        public async Task<ActionResult> SyncUsers()
        {
            ActionResult result = null;
            // Same flow as SyncDevices, but only users are synced, across every integration record
            // because the id passed is 0.
            StandardResponse response = await Sync(0, ImportRule.ImportEntityType.Users);
            if (response.Result)
                result = RedirectToAction(nameof(IndexAsync), "GSuite");
            else
                result = Redirect(response.Redirect);

            return result;

        }


        [HttpPost]
        public async Task<StandardResponse> UpdateDataInGoogle()
        {
            // This preset failure is returned on every path, because the body only opens and
            // closes a trusted session.
            StandardResponse response = new StandardResponse();
            response.Result = false;
            response.Redirect = "/connect/GSuite/NotEnabled.htm";
            response.Message = "Problems synchronizing devices. See event log for more information.";

            try
            {
                //this is designed to be run by a site admin. Therefore there is no filter for them.  We need to open a trusted connection and grant 
                //account is acting as the data.
                MqCensusSessionCore _censusSess = new MqCensusSessionCore();
                var logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                _censusSess.OpenTrustedSession(logon.User, logon.CenSessionFile, "<trusted-session-key>");



                _censusSess.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return response;
        }

    

    }

}
