/*
 * Turns items of an external system into census field values through an ICustomDataConverter.
 * ExtDataConverter writes the values out as an XML import file. UserImportRule instead merges them
 * into the users project: it updates a matching user in place, or else creates one from the rule's
 * default values followed by the item's own values. Neither constructor sets CustomConverter, so
 * it must be assigned before ConvertToXML or SyncPage is called.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>Maps one item of an external system to census field values.</summary>
    public interface ICustomDataConverter
    {
        FieldValueCollection Convert(object item);
    }

    public class ExtDataConversionParams
    {
        /// <summary>
        /// Empty by default, so the additional-field loop adds nothing unless names are given.
        /// </summary>
        public string[] AdditionalFields { get; set; } = new string[0];
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
    }

    /// <summary>Writes external items as a census XML import file.</summary>
    public class ExtDataConverter
    {
        protected readonly VNProject _project;

        public ICustomDataConverter CustomConverter { get; set; }

        public ExtDataConverter(VNProject project)
        {
            _project = project;
        }

        /// <summary>One Record per item: its field values, then each additional field with its value from additionalFields ("" when it has none).</summary>
        public void ConvertToXML<T>(IList<T> items, ExtDataConversionParams parameters, FieldValueCollection additionalFields)
        {
            XElement records = new XElement("Records", new XAttribute("Project", _project.Name));
            foreach (T item in items)
            {
                FieldValueCollection values = CustomConverter.Convert(item);
                foreach (string name in parameters.AdditionalFields)
                {
                    Field field = _project.Fields.GetField(name, true);
                    // A field is added only when the project resolves the name and the converter
                    // gave no value for it. For example, AdditionalFields ["Site"] with no Site
                    // from the converter and none in additionalFields writes Site as "".
                    if (field != null && !values.Exists(field.ID, out _)) values.Add(field.ID, additionalFields.FirstOrDefault(v => v.FieldID == field.ID)?.Value ?? "");
                }
                // A field ID the project cannot resolve still gets its Field element, with an
                // empty Name attribute.
                records.Add(new XElement("Record", values.Select(v => new XElement("Field", new XAttribute("ID", v.FieldID), new XAttribute("Name", _project.Fields.GetField(v.FieldID)?.Name ?? ""), v.Value))));
            }
            // Creates the folder when it is missing; XElement.Save then replaces any file of the
            // same name.
            Directory.CreateDirectory(parameters.OutputFolderPath);
            records.Save(Path.Combine(parameters.OutputFolderPath, parameters.OutputFileName));
        }
    }

    public class ImportRuleDefinition
    {
        /// <summary>
        /// Filled through AddDefaultValue before SyncPage runs; for a new user these values are
        /// added ahead of the item's own.
        /// </summary>
        public FieldValueCollection DefaultValues { get; }

        public ImportRuleDefinition(VNProject project)
        {
            DefaultValues = new FieldValueCollection(project);
        }

        public void AddDefaultValue(DtsFieldDef field, string value) => DefaultValues.Add(field, value);
    }

    /// <summary>Imports external users: each is matched to a census user by ExternalID, else by UserName, and updated, or created with the default values.</summary>
    public class UserImportRule
    {
        readonly VNProject _users;

        public ImportRuleDefinition ImpRuleDefinition { get; }
        public ICustomDataConverter CustomConverter { get; set; }

        public UserImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            _users = session.Projects.GetUsersProject();
            ImpRuleDefinition = new ImportRuleDefinition(_users);
        }

        public void SyncPage<T>(IList<T> items)
        {
            // A null page counts as empty.
            foreach (T item in items ?? new List<T>())
            {
                FieldValueCollection values = CustomConverter.Convert(item);
                // UserName is tried only when ExternalID is empty or finds no user.
                DtsRecord user = Find(values, UserAccount.DtsFields.ExternalID) ?? Find(values, UserAccount.DtsFields.UserName);
                if (user != null)
                {
                    user.Update(values);
                    continue;
                }
                FieldValueCollection created = new FieldValueCollection(_users);
                foreach (FieldValue v in ImpRuleDefinition.DefaultValues.Concat(values)) created.Add(v.FieldID, v.Value);
                MqEventLog.LogInformation("UserImportRule: created user " + _users.Records.Create(created) + " " + values.GetValueS(UserAccount.DtsFields.UserName));
            }
        }

        DtsRecord Find(FieldValueCollection values, DtsFieldDef key)
        {
            string value = values.GetValueS(key);
            // An empty key is not looked up, so an item with neither key set is always created as
            // a new user.
            return value == "" ? null : _users.Records.FindFirstWithAnyKey(value, key.ID);
        }
    }
}
