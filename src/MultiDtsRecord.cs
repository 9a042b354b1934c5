/*
 * Builds one FieldValueCollection per spreadsheet row. It merges field values shared by every row
 * with the row's own values for the unique fields. The shared values are parsed once from an
 * '&'-delimited string. Any unique field IDs are removed from them, and they are cached as string
 * IDs. Each GetFieldValues call then appends "ID=value;" pairs taken from the row's
 * comma-separated text and loads the combined ';'-delimited string. Errors are logged, and
 * whatever was loaded so far is returned.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
namespace ServiceCensusCore
{
    public class MultiDtsRecord
    {
        private VNProject _project;
        private List<FieldSimple> _uniqueFields;
        private FieldValueCollection _commonFieldVals;
        private string _sCommonFieldVals = "";
        /// <summary>
        /// An empty value means the common values have not been built yet. If they produce an empty
        /// string, they are rebuilt on every call.
        /// </summary>
        private string _commonFieldValsStringIDs = "";

        const Char DELIM = ';';

        public MultiDtsRecord(VNProject project, string sCommonFieldVals, List<FieldSimple> uniqueFields)
        {
            _project = project;
            _sCommonFieldVals = sCommonFieldVals;
            _uniqueFields = uniqueFields;
            _commonFieldVals = new FieldValueCollection(_project);
        }

        public FieldValueCollection GetFieldValues(string uniqueVals)
        {
            FieldValueCollection fvsCollection = new FieldValueCollection(_project);

            try
            {

                string uniqueFldVals = GetUniqueFieldValues(uniqueVals);

                //important: we now use the stringIDs from the spreadsheet upload UI
                if (_commonFieldValsStringIDs == "")
                {
                    LoadCommonFieldValues();
                    _commonFieldValsStringIDs = _commonFieldVals.ToStringIDs();
                }

                // Example: with unique fields 7 and 9 and the row x,"a,b", uniqueFldVals is
                // "7=x;9=a,b;". That text is appended after the cached common IDs and a ';'.
                string fvss = _commonFieldValsStringIDs + DELIM + uniqueFldVals;
                fvsCollection.Load(fvss, DELIM);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return fvsCollection;
        }

        private void LoadCommonFieldValues()
        {
            int index = 0;

            try
            {
                _commonFieldVals = new FieldValueCollection(_project);
                _commonFieldVals.Load(_sCommonFieldVals, '&');

                foreach (FieldSimple fld in _uniqueFields)
                {
                    // Removing unique fields from the common set stops a row's value from being
                    // paired with a second, shared value for the same field. The index output is
                    // not used.
                    if (_commonFieldVals.Exists(fld.ID, out index) == true)
                    {
                        _commonFieldVals.Remove(fld.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private string GetUniqueFieldValues(string uniqueValues)
        {
            string uniqueFldVals = "";

            try
            {
                // Splits on commas followed by an even number of double quotes up to the end, that
                // is, on commas outside quotes. For example, x,"a,b",y becomes x, "a,b" (quotes
                // kept) and y.
                string[] vals = Regex.Split(uniqueValues, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                var index = 0;

                foreach (FieldSimple fld in _uniqueFields)
                {
                    // Values are matched to unique fields by position. Extra values are ignored,
                    // and fields without a value are left out.
                    if (vals.Length > index)
                    {
                        string val = vals[index];

                        //strip off possible double-quotes that enclose strings including commas
                        if (val.StartsWith(@"""") && val.EndsWith(@"""") && (val.IndexOf(',') >= 0))
                        {
                            val = val.Substring(1, val.Length - 2);
                        }
                        uniqueFldVals = uniqueFldVals + fld.ID + "=" + val + DELIM;
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return uniqueFldVals;
        }
    }
}
