/*
 * Builds HTML for a row of slider toggles, one per field in allValues. Each slider is made from a
 * template file that is read once per instance and cached in _sliderTemplate. The placeholders %1
 * to %4 are replaced by the type, the field ID, the HTML-encoded caption, and " checked" when the
 * field is among the selected IDs.
 */
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace ServiceCensusCore
{
    public class MultiChoiceUI
    {
        string _sliderTemplate = "";

        public string GetHTML(List<FieldSimple> allValues, List<string> selectedValueIDs, string type)
        {
            string html = "";

            foreach (FieldSimple fld in allValues)
            {
                // Selection is matched on the string form of the ID. So selectedValueIDs must hold
                // IDs exactly as ID.ToString() renders them.
                bool isOn = selectedValueIDs.Exists(x => x == fld.ID.ToString());
                html = html + GetSliderHTML(fld, type, isOn);
            }

            return html;
        }

        private string GetSliderHTML(FieldSimple fld, string type, bool isOn)
        {
            // The template is loaded lazily on the first slider and reused afterwards. There is no
            // try block, so a missing or unreadable file throws to the caller of GetHTML.
            if (_sliderTemplate == "")
            {
                string sliderTemplatePath = Path.Combine(BRAVOVIOInstallationPaths.WebTemplatesFolder(), @"View\Misc\SliderFld.htmpl");
                _sliderTemplate = File.ReadAllText(sliderTemplatePath);
            }

            string html = _sliderTemplate;

            string onOff = "";
            if (isOn)
            {
                onOff = " checked";
            }

            html = html.Replace("%1", type);
            html = html.Replace("%2", fld.ID.ToString());
            html = html.Replace("%3", HttpUtility.HtmlEncode(fld.Caption));
            html = html.Replace("%4", onOff);

            return html;
        }
    }
}
