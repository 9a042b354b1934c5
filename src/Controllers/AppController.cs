/*
 * Serves the logon page's settings and the UI culture code, and moves files between agents and a
 * fixed client-data folder on disk. A GET to SyncAgentFile with Mode 2 streams a stored file back
 * and deletes it unless KF is "1". A POST to SyncAgentFile in push mode (Mode 1, or any Mode that
 * is not a number) saves the uploaded file under the agent's folder. Before saving, the POST
 * checks that the optional subfolder SF and the file name FN stay inside that folder. Both actions
 * log their errors and return "Invalid request" when they do not finish.
 */
using System;
using System.IO;
using System.Web.Mvc;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
    public class AppController : Controller
    {
        /// <summary>
        /// The parsed Mode integer is compared with these values, and a Mode that does not parse
        /// counts as HTTP_Push.
        /// </summary>
        private enum AgentRequestMode
        {
            HTTP_Push = 1,
            HTTP_Get = 2
        }

        #region generic 

        public RedirectResult Index()
        {
            return Redirect("/connect/logon.asp");
        }

        [HttpGet()]
        public ActionResult LogonPageInfo()
        {
            LogonPageResponse _logon = new LogonPageResponse();
            try
            {
                _logon.GoogleClientID = GlobalVariables.Get("GoogleClientID");

                // check whether MSAzure is enabled
                var _msAzureEnabled = GlobalVariables.GetL(MqCenCore.ConfigurationItemManager.Setting.AZRE_Enabled.ToString());
                // Kept as a string, so the JSON carries the flag's text form rather than a
                // boolean.
                _logon.MSAzureAuthEnabled = _msAzureEnabled.ToString();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // JSON is returned even after an exception, carrying only the fields set before the
            // failure.
            return Json(_logon, JsonRequestBehavior.AllowGet);
        }

        [HttpGet()]
        public ActionResult GetCulture()
        {
            var _cultureCode = GlobalVariables.Get(ConfigurationItemManager.Setting.DEF_UI_Language.ToString());
            // When the setting is null or empty, the English culture code is sent instead.
            if (string.IsNullOrEmpty(_cultureCode)) _cultureCode = Localization.BuildCultureEditionCode(LocalizedLanguage.English);
            return Content(_cultureCode);
        }


        // content delivery

        [HttpGet()]
        public ActionResult SyncAgentFile(string HTTPID, string FN, string ID, string Mode, string KF, string SF)
        {
            // Stays the result unless Mode is 2 and the file manager finds a path, so a GET with a
            // missing Mode returns this text.
            ActionResult _ar = Content("Invalid request");

            try
            {
                bool _keepFile = (KF == "1");

                int _mode;
                if (!int.TryParse(Mode, out _mode)) _mode = (int)AgentRequestMode.HTTP_Push;

                MqCenCore.VAMClientFileMgr _fm = new MqCenCore.VAMClientFileMgr(@"C:\Vector Data\Client Data");

                if (_mode == (int)AgentRequestMode.HTTP_Get)
                {
                    MqEventLog.LogInformation("Downloading File " + FN + " from client " + HTTPID);

                    string _oaPath = _fm.GetAgentOAFilePath(HTTPID, FN, ID);

                    if (!string.IsNullOrEmpty(_oaPath))
                    {
                        // The file is buffered in memory so its handle is closed before the
                        // optional delete, and so the result does not depend on the disposed
                        // FileStream.
                        MemoryStream _fs = new MemoryStream();
                        using (FileStream _src = System.IO.File.OpenRead(_oaPath))
                        {
                            _src.CopyTo(_fs);
                            // The position is rewound to 0, otherwise FileStreamResult would start
                            // at the end and send nothing.
                            _fs.Position = 0;
                            _src.Close();
                        }

                        if (!_keepFile)
                        {
                            // If the delete fails, the error is logged and the download still goes
                            // ahead.
                            try
                            {
                                System.IO.File.Delete(_oaPath);
                                MqEventLog.LogInformation("File " + _oaPath + " was deleted as requested.");
                            }
                            catch (Exception ex)
                            {
                                MqEventLog.LogError(ex);
                            }
                        }

                        _ar = new FileStreamResult(_fs, "text/plain");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return _ar;
        }

        [HttpPost()]
        public ActionResult SyncAgentFile()
        {
            ActionResult _ar = Content("Invalid request");

            try
            {


                // These values come from the query string, not the posted form, and only the file
                // body comes from the request content.
                string HTTPID = MqCenUtils.IfNull(Request.QueryString["HTTPID"]);
                string FN = MqCenUtils.IfNull(Request.QueryString["FN"]);
                string ID = MqCenUtils.IfNull(Request.QueryString["ID"]);
                string Mode = MqCenUtils.IfNull(Request.QueryString["Mode"]);
                string KF = MqCenUtils.IfNull(Request.QueryString["KF"]);
                string SF = MqCenUtils.IfNull(Request.QueryString["SF"]);

                bool _keepFile = (KF == "1");

                int _mode;
                // For example, a missing Mode gives 1 and the upload path is taken, while Mode "2"
                // skips it and returns "Invalid request".
                if (!int.TryParse(Mode, out _mode)) _mode = (int)AgentRequestMode.HTTP_Push;

                MqCenCore.VAMClientFileMgr _fm = new MqCenCore.VAMClientFileMgr(@"C:\Vector Data\Client Data");

                if (_mode == (int)AgentRequestMode.HTTP_Push)
                {
                    MqEventLog.LogInformation("Uploading File " + FN + " to client " + HTTPID);

                    string lzPath = _fm.GetValidAgentOAPath(HTTPID, ID);
                    if (!string.IsNullOrEmpty(lzPath))
                    {
                        // The agent's root is kept before SF is appended, so both containment
                        // checks measure against it.
                        string _clientPath = lzPath;

                        if (!string.IsNullOrEmpty(SF))
                        {
                            // Leading and trailing separators are trimmed so that Path.Combine
                            // does not treat SF as rooted and drop the agent folder.
                            SF = SF.Trim(Path.DirectorySeparatorChar);
                            lzPath = Path.Combine(lzPath, SF);
                        }

                        // The first check rejects an SF such as "..\other" that resolves outside
                        // the agent folder, and the second rejects an FN that escapes the chosen
                        // subfolder.
                        if (!IsInsideFolder(_clientPath, lzPath) || !IsInsideFolder(lzPath, Path.Combine(lzPath, FN)))
                        {
                            MqEventLog.LogError("Upload path is outside the client folder: " + lzPath, MqEventLog.EventLogLevel.Minor);
                            return _ar;
                        }

                        MqUtilsNET.HTTPFileUpload.SaveToFile(Request, FN, lzPath);
                    }
                    // Returned for every push-mode request that does not throw, including when no
                    // valid agent path was found and nothing was saved.
                    _ar = Content("");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return _ar;

        }

        /// <summary>
        /// Both paths go through GetFullPath, so ".." parts are resolved, and the comparison
        /// ignores case. Equal paths count as inside. The separator is appended before StartsWith,
        /// so "C:\Data\A" does not match "C:\Data\AB".
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string _base = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string _full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return _full.Equals(_base, StringComparison.OrdinalIgnoreCase)
                || _full.StartsWith(_base + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }




        #endregion

    }

}
