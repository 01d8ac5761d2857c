/*
 * Stores the list of citation reference formats as an XML string in
 * DataStore.settings.ReferenceFormat. GetFormats deserializes that string on each call and
 * SetFormats serializes it back and saves it through UpdateSettings. GetDefault builds a one-entry
 * list whose only style is flagged Default.
 */
using System.Collections.Generic;

using DalsaLor;
using DalsaLor.Models;
using CalroRo.Helpers;

namespace DalsaLor.Helpers
{
    public class ReferenceHelper
    {
        public ReferenceHelper()
        {
        }

        /// <summary>
        /// Each call deserializes a new list, so edits to it take effect only after being passed to
        /// SetFormats.
        /// </summary>
        public static List<ReferenceFormats> GetFormats()
        {
            return XmlHelper.XmlDeserializeFromString<List<ReferenceFormats>>(DataStore.settings.ReferenceFormat);
        }

        public static void SetFormats(List<ReferenceFormats> formats)
        {
            DataStore.settings.ReferenceFormat = XmlHelper.XmlSerializeToString(formats);
            DataStore.UpdateSettings();
        }

        public static List<ReferenceFormats> GetDefault()
        {
            var formatList = new List<ReferenceFormats>();

            formatList.Add(new ReferenceFormats { CslName = "apa.csl", Name = "American Psychological Association 7th edition", Default = true});

            return formatList;
        }
    }
}
