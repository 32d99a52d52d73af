using System;
using System.Xml;

namespace PridaRen.PolyReport
{
    internal class PolyReportGroup
    {
        public XmlElement Elt;
        public UnitReport Pr;
        public string FieldName;
        /// <summary>
        /// Le currentValue est pour gérer les ruptures
        /// </summary>
        public string CurrentValue;
        public bool RepeatOnEachPage;
        public bool ReinitTotalPageCount;

        /// <summary>
        /// One grouping level of a UnitReport. Field name and flags are read once from the group
        /// element; CurrentValue is then updated from data to detect breaks.
        /// </summary>
        public PolyReportGroup(XmlElement elt, UnitReport pr)
        {
            Elt = elt;
            Pr = pr;
            FieldName = General.GetStringAtt(elt, "fieldname");
            CurrentValue = Guid.NewGuid().ToString();          // Initialise la valeur de rupture à une valeur unique, ce qui entrainera une rupture dès le premier appel
            RepeatOnEachPage = General.GetBoolAtt(elt, "repeatoneachpage");
            ReinitTotalPageCount = General.GetBoolAtt(elt, "reinitpagenumber");
        }
    }
}
