/*
 * Caches uploaded view icons in a process-wide list shared by all instances. PreloadAllIcons opens
 * a trusted service session and, for each project with a tblAttachments table, loads every
 * attachment in the icon category. Each one is converted to a ViewDisplayPic tagged with its
 * project and record IDs. Update refreshes a single icon by removing its entry and reloading it.
 * Entries are added and removed under one lock and stay unique per project and record pair.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace ServiceCensusCore
{
    public class ViewIconCache
    {
        /// <summary>
        /// These are static but assigned by every constructor call, so the most recently built
        /// instance decides which lists all instances use. The lists are changed in place.
        /// </summary>
        private static List<ViewDisplayPic> _defaultViewIcons;
        private static List<ViewDisplayPic> _uploadedIcons;
        private static readonly object _uploadedIconsLock = new object();

        public ViewIconCache(List<ViewDisplayPic> defaultViewIcons, List<ViewDisplayPic> uploadedIcons)
        {
            _defaultViewIcons = defaultViewIcons;
            _uploadedIcons = uploadedIcons;
        }

        public void PreloadAllIcons()
        {
            try
            {
                // Any exception ends the whole preload, and projects after the failing one are not
                // read.
                MqCensusSessionCore s = new MqCensusSessionCore();
                VNLogonInfoFile lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                s.OpenTrustedSession(lif.User, lif.CenSessionFile, lif.CenSessionKey);

                foreach (VNProject project in s.Projects)
                {
                    project.Open();
                    VNDBUtils.DBTable icons = new VNDBUtils.DBTable(project.DataStore(VNDBUtils.VNDataStore.DataStoreType.History), "tblAttachments");
                    // Projects whose history store lacks tblAttachments are skipped.
                    if (icons.Exists())
                    {
                        // The DisplayPic supplies the icon attachment category used as the query
                        // filter, and also converts each attachment.
                        DisplayPic dp = new DisplayPic(project, 0, 0, 0, _defaultViewIcons);
                        VNDBUtils.SQLStatementBuilder stmt = new VNDBUtils.SQLStatementBuilder();
                        stmt.SelectAll("tblAttachments");
                        stmt.AddEqualCondition("nCategory", dp.Category());
                        MqEventLog.LogInformation("getting attachments from " + project.Name + " with " + stmt.ToString(), MqEventLog.EventLogLevel.VerboseDebug1);

                        DataSet ds = project.ExecuteQuery(stmt);
                        VNAttachmentCollection coll = new VNAttachmentCollection(project);
                        coll.Load(ds);

                        foreach (VNAttachment att in coll.Items)
                        {
                            ViewDisplayPic viewDisplay = dp.LoadFromAttachment(att);
                            // Storing ignores pairs that are already cached, so running the
                            // preload again adds no duplicates.
                            StoreUploadedIcon(viewDisplay, project.ID, att.ID);
                        }
                    }

                    project.Close();
                }

                s.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void Update(int project, int id)
        {
            try
            {
                // An id of zero or below does nothing.
                if (id > 0)
                {
                    MqCensusSessionCore s = new MqCensusSessionCore();
                    VNLogonInfoFile lif = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    s.OpenTrustedSession(lif.User, lif.CenSessionFile, lif.CenSessionKey);

                    VNProject p = s.Projects.Get(project);
                    DisplayPic dp = new DisplayPic(p, 0, 0, 0, _defaultViewIcons);
                    // The old entry is removed first because StoreUploadedIcon never replaces an
                    // existing pair. If the attachment is now gone or fails to load, the cache is
                    // left without it.
                    UnstoreUploadedIcon(project, id);

                    VNAttachment att = new VNAttachment(p);

                    // The icon is re-cached only when the load succeeds and yields a positive
                    // attachment ID.
                    if (att.Load(id, dp.Category()) && att.ID > 0)
                    {
                        ViewDisplayPic viewDisplay = dp.LoadFromAttachment(att);
                        StoreUploadedIcon(viewDisplay, p.ID, att.ID);
                    }

                    s.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void StoreUploadedIcon(ViewDisplayPic viewDisplayPic, int project, int id)
        {
            // A null conversion result is silently skipped.
            if (viewDisplayPic != null)
            {
                lock (_uploadedIconsLock)
                {
                    // The first icon stored for a project and record pair wins. Later ones are
                    // dropped before their IDs are stamped.
                    if (!_uploadedIcons.Exists(x => (x.ProjectID == project) && (x.RecordID == id)))
                    {
                        viewDisplayPic.ProjectID = project;
                        viewDisplayPic.RecordID = id;
                        MqEventLog.LogInformation("Storing " + viewDisplayPic.Path + " for " + project + "." + id, MqEventLog.EventLogLevel.VerboseDebug1);
                        _uploadedIcons.Add(viewDisplayPic);
                    }
                }
            }
        }

        private void UnstoreUploadedIcon(int project, int id)
        {
            lock (_uploadedIconsLock)
            {
                if (_uploadedIcons.Exists(x => (x.ProjectID == project) && (x.RecordID == id)))
                {
                    // RemoveAll removes every entry for the pair.
                    _uploadedIcons.RemoveAll(x => (x.ProjectID == project) && (x.RecordID == id));
                }
            }
        }
    }
}
