/*
 * Reads import rules, which are records of the configuration items project. Their Type marks them
 * as import rules, and entity and source types select which importer they serve. ImportRule
 * exposes the record's fields as properties. ImportRuleCollection queries the matching rule IDs in
 * ID order and wraps either the first or a requested one.
 */
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>The fields of the configuration items project; import rules are its items of type ImportRule.</summary>
    public class ConfigurationItem
    {
        public enum Type { ImportRule = 1 }

        public static class DtsFields
        {
            public static readonly DtsFieldDef Type = new DtsFieldDef(3, "Type");
            public static readonly DtsFieldDef SourceType = new DtsFieldDef(4, "SourceType");
            public static readonly DtsFieldDef EntityType = new DtsFieldDef(5, "EntityType");
            public static readonly DtsFieldDef ClientID = new DtsFieldDef(6, "ClientID");
            public static readonly DtsFieldDef TenantID = new DtsFieldDef(7, "TenantID");
            public static readonly DtsFieldDef SecretKey = new DtsFieldDef(8, "SecretKey");
            public static readonly DtsFieldDef ServiceURL = new DtsFieldDef(9, "ServiceURL");
            public static readonly DtsFieldDef Enabled = new DtsFieldDef(10, "Enabled");
            public static readonly DtsFieldDef SyncUsers = new DtsFieldDef(11, "SyncUsers");
            public static readonly DtsFieldDef LostOU = new DtsFieldDef(12, "LostOU");
            public static readonly DtsFieldDef UserFieldToMap = new DtsFieldDef(13, "UserFieldToMap");
        }
    }

    public class ImportRule
    {
        public enum ImportEntityType { User = 1, Users = 2, Assets = 3, Integration = 4 }

        public enum SourceSystemType { MicrosoftAzureActiveDirectory = 1, G_Suite_Devices = 2 }

        public DtsRecord DtsRecord { get; }
        /// <summary>
        /// Not loaded from the record; callers set it.
        /// </summary>
        public UserAccount Organization { get; set; }
        public int ID => DtsRecord.ID;
        public string ClientID => DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ClientID);
        public string TenantID => DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.TenantID);
        public string SecretKey => DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey);
        public string ServiceURL => DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ServiceURL);
        /// <summary>
        /// True only when the Enabled field holds the YES value; empty or any other value is false.
        /// </summary>
        public bool Enabled => DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) == (int)YesNo.Values.YES;

        public ImportRule(DtsRecord record)
        {
            DtsRecord = record;
        }
    }

    public static class ImportRuleCollection
    {
        static int[] GetIDs(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            // Ordering by ID makes "first" the rule with the lowest ID.
            SQLStatementBuilder query = new SQLStatementBuilder { OrderBy = "ID" };
            query.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.Type.ImportRule);
            query.AddEqualCondition(ConfigurationItem.DtsFields.EntityType, (int)entity);
            query.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)source);
            return session.Projects.Get(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems).Records.GetIDs(query);
        }

        /// <summary>
        /// An ID of 0 or less gives null. When no rule matches, FirstOrDefault yields 0, so the
        /// callers return null.
        /// </summary>
        static ImportRule Get(int id, MqCensusSessionCore session) => id > 0 ? new ImportRule(session.Projects.Get(VNProject.ProjTemplate.CK_PreStruct_ConfigurationItems).Records.GetRecord(id)) : null;

        public static ImportRule GetFirst(ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session) => Get(GetIDs(entity, source, session).FirstOrDefault(), session);

        /// <summary>The rule with that ID when it is one of these rules, else the first of them.</summary>
        public static ImportRule GetWithIDOrFirst(int id, ImportRule.ImportEntityType entity, ImportRule.SourceSystemType source, MqCensusSessionCore session)
        {
            int[] ids = GetIDs(entity, source, session);
            // With matching IDs [4, 9], asking for 9 gives rule 9, and asking for 5 gives rule 4.
            return Get(ids.Contains(id) ? id : ids.FirstOrDefault(), session);
        }
    }
}
