/*
 * Describes the asset and users projects by numbered field definitions, and wraps user records as
 * UserAccount. Organizations are users whose Category field holds the Organization value. Lookup
 * and creation of organizations go through SQL conditions on the users project. Locations are
 * handled as choices of the users' Location field, created on demand. A small helper turns ISO
 * country codes into English country names.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>The fields of the asset project (Schema.sql).</summary>
    public class Asset
    {
        public static class DtsFields
        {
            public static readonly DtsFieldDef ID = new DtsFieldDef(1, "ID");
            public static readonly DtsFieldDef Name = new DtsFieldDef(2, "Name");
            public static readonly DtsFieldDef AssetTag = new DtsFieldDef(3, "AssetTag");
            public static readonly DtsFieldDef AssetType = new DtsFieldDef(4, "AssetType");
            public static readonly DtsFieldDef AssetTypeFull = new DtsFieldDef(5, "AssetTypeFull");
            public static readonly DtsFieldDef SerialNumber = new DtsFieldDef(6, "SerialNumber");
            public static readonly DtsFieldDef Model = new DtsFieldDef(7, "Model");
            public static readonly DtsFieldDef Manufacturer = new DtsFieldDef(8, "Manufacturer");
            public static readonly DtsFieldDef Location = new DtsFieldDef(9, "Location");
            public static readonly DtsFieldDef Allocated_To_Person = new DtsFieldDef(10, "Allocated_To_Person");
            public static readonly DtsFieldDef ExternalID = new DtsFieldDef(11, "ExternalID");
            public static readonly DtsFieldDef IntegrationSource = new DtsFieldDef(12, "IntegrationSource");
            public static readonly DtsFieldDef Organizational_Unit = new DtsFieldDef(13, "Organizational_Unit");
            public static readonly DtsFieldDef ToDoActions = new DtsFieldDef(14, "ToDoActions");
            public static readonly DtsFieldDef LastAudit = new DtsFieldDef(15, "LastAudit");
            public static readonly DtsFieldDef User_Confirmation = new DtsFieldDef(16, "User_Confirmation");
        }
    }

    /// <summary>A record of the Users project; organizations are users of the Organization category.</summary>
    public class UserAccount
    {
        /// <summary>
        /// These values are what the users' Category field stores.
        /// </summary>
        public enum Category { Organization = 1, MemberStaff = 2 }

        public static class DtsFields
        {
            public static readonly DtsFieldDef ID = new DtsFieldDef(1, "ID");
            public static readonly DtsFieldDef UserName = new DtsFieldDef(2, "UserName");
            public static readonly DtsFieldDef Full_Name = new DtsFieldDef(3, "Full_Name");
            public static readonly DtsFieldDef First_Name = new DtsFieldDef(4, "First_Name");
            public static readonly DtsFieldDef Last_Name = new DtsFieldDef(5, "Last_Name");
            public static readonly DtsFieldDef Email_1 = new DtsFieldDef(6, "Email_1");
            public static readonly DtsFieldDef EmployeeID = new DtsFieldDef(7, "EmployeeID");
            public static readonly DtsFieldDef Lunch_ID = new DtsFieldDef(8, "Lunch_ID");
            public static readonly DtsFieldDef Grade_Level = new DtsFieldDef(9, "Grade_Level");
            public static readonly DtsFieldDef Homeroom_Teacher = new DtsFieldDef(10, "Homeroom_Teacher");
            public static readonly DtsFieldDef Location = new DtsFieldDef(11, "Location");
            public static readonly DtsFieldDef Category = new DtsFieldDef(12, "Category");
            public static readonly DtsFieldDef DisplayPic = new DtsFieldDef(13, "DisplayPic");
            public static readonly DtsFieldDef Organization = new DtsFieldDef(14, "Organization");
            public static readonly DtsFieldDef ExternalID = new DtsFieldDef(15, "ExternalID");
        }

        public DtsRecord DtsRecUser { get; }
        public int ID => DtsRecUser.ID;
        public string Name => DtsRecUser.GetFieldValueS(DtsFields.Full_Name);

        public UserAccount(DtsRecord record)
        {
            DtsRecUser = record;
        }

        /// <summary>
        /// A null record gives null rather than a wrapper around nothing.
        /// </summary>
        internal static UserAccount From(DtsRecord record) => record == null ? null : new UserAccount(record);
    }

    public class UserAccountCollection
    {
        readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Reads the record from the users project on every call; nothing is cached.
        /// </summary>
        public UserAccount Get(int id) => UserAccount.From(_session.Projects.GetUsersProject().Records.GetRecord(id));
    }

    public class OrganizationAccount
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public int LocationID { get; set; }
    }

    public class OrganizationCollection
    {
        readonly VNProject _users;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _users = session.Projects.GetUsersProject();
        }

        /// <summary>
        /// Matches only users whose Category is Organization and whose column equals the value.
        /// With no match, FirstOrDefault yields 0, so the result is null.
        /// </summary>
        UserAccount Find(string column, string value)
        {
            SQLStatementBuilder query = new SQLStatementBuilder();
            query.AddEqualCondition(UserAccount.DtsFields.Category, (int)UserAccount.Category.Organization);
            query.AddEqualCondition(column, value);
            int id = _users.Records.GetIDs(query).FirstOrDefault();
            return id > 0 ? new UserAccount(_users.Records.GetRecord(id)) : null;
        }

        public UserAccount FindWithExternalID(string externalID) => Find(UserAccount.DtsFields.ExternalID.Name, externalID);

        /// <summary>The organization whose email domain is that of the member's email.</summary>
        public UserAccount FindFromMemberEmail(string email) => Find(UserAccount.DtsFields.Email_1.Name, email.Substring(email.IndexOf('@') + 1));

        /// <summary>
        /// The account's email fills both UserName and Email_1. Category is forced to Organization
        /// so Find can later locate the record.
        /// </summary>
        public int Create(OrganizationAccount account)
        {
            FieldValueCollection values = new FieldValueCollection(_users);
            values.Add(UserAccount.DtsFields.UserName, account.Email);
            values.Add(UserAccount.DtsFields.Full_Name, account.Name);
            values.Add(UserAccount.DtsFields.Email_1, account.Email);
            values.Add(UserAccount.DtsFields.ExternalID, account.ExternalID);
            values.Add(UserAccount.DtsFields.Category, (int)UserAccount.Category.Organization);
            // A LocationID of 0 or less leaves the Location field unset.
            if (account.LocationID > 0) values.Add(UserAccount.DtsFields.Location, account.LocationID);
            return _users.Records.Create(values);
        }
    }

    public class VNLocation
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Locations are the choices of the users' Location field.</summary>
    public class LocationCollection
    {
        /// <summary>
        /// Taken from the users' Location field once, at construction.
        /// </summary>
        readonly ChoiceTable _choices;

        public LocationCollection(MqCensusSessionCore session)
        {
            _choices = session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues;
        }

        /// <summary>The location of that name, made when missing.</summary>
        public VNLocation GetByShortName(string name, VNLocation parent)
        {
            int id = _choices.GetID(name);
            // A GetID result of -5555 is treated as no such choice. The name is then added to the
            // database and the new choice's ID is used.
            return new VNLocation { ID = id != -5555 ? id : _choices.AddChoiceToDB(name), Name = name };
        }
    }

    public static class VNLocationCollection
    {
        /// <summary>
        /// Null or empty gives "". Otherwise the code must be one RegionInfo accepts, e.g. "US"
        /// gives "United States", or RegionInfo throws ArgumentException.
        /// </summary>
        public static string GetCountryName(string countryCode) => string.IsNullOrEmpty(countryCode) ? "" : new RegionInfo(countryCode).EnglishName;
    }
}
