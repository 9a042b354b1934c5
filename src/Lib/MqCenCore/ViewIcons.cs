using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;

namespace MqCenCore
{
    public class ViewDisplayPic
    {
        public string Path { get; set; }
        public int ProjectID { get; set; }
        public int RecordID { get; set; }
    }

    /// <summary>An attachment of a project's record (tblAttachments of the history store).</summary>
    public class VNAttachment
    {
        readonly VNProject _project;

        public int ID { get; private set; }
        public int RecordID { get; private set; }
        public string FileName { get; private set; }

        public VNAttachment(VNProject project)
        {
            _project = project;
        }

        internal VNAttachment(VNProject project, DataRow row) : this(project)
        {
            Fill(row);
        }

        void Fill(DataRow row)
        {
            ID = row["ID"].IfNullL();
            RecordID = row["RecordID"].IfNullL();
            FileName = row["FileName"].IfNull();
        }

        /// <summary>Loads the project's attachment with that ID and category.</summary>
        public bool Load(int id, int category)
        {
            DataRow row = _project.Store.Table(_project.Store.Command("SELECT * FROM tblAttachments WHERE ID = @p0 AND nCategory = @p1 AND ProjectID = @p2", id, category, _project.ID)).Rows.Cast<DataRow>().FirstOrDefault();
            if (row != null) Fill(row);
            return row != null;
        }
    }

    public class VNAttachmentCollection
    {
        readonly VNProject _project;

        public List<VNAttachment> Items { get; } = new List<VNAttachment>();

        public VNAttachmentCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>Adds the attachments of this project found in the data set.</summary>
        public void Load(DataSet ds) => Items.AddRange(ds.Tables[0].Rows.Cast<DataRow>().Where(r => r["ProjectID"].IfNullL() == _project.ID).Select(r => new VNAttachment(_project, r)));
    }

    /// <summary>A record's display picture: view icons are attachments of the view-icon category.</summary>
    public class DisplayPic
    {
        public const int VIEW_ICON_CATEGORY = 5;

        readonly VNProject _project;
        readonly List<ViewDisplayPic> _defaultIcons;

        public DisplayPic(VNProject project, int recordID, int width, int height, List<ViewDisplayPic> defaultIcons)
        {
            _project = project;
            _defaultIcons = defaultIcons;
        }

        public int Category() => VIEW_ICON_CATEGORY;

        /// <summary>The attachment's icon; the project's default icon when the attachment has no file.</summary>
        public ViewDisplayPic LoadFromAttachment(VNAttachment attachment)
        {
            if (attachment.FileName == "") return _defaultIcons?.FirstOrDefault(i => i.ProjectID == _project.ID);
            return new ViewDisplayPic { Path = "Attachments/" + attachment.FileName, ProjectID = _project.ID, RecordID = attachment.RecordID };
        }
    }
}
