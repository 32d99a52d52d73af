using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace PridaRen.PolyReport
{
    /// <summary>
    /// One level of a report loaded from the POLYREPORT table: its XML, its data, its grouping
    /// levels and the "__" variation columns. Parent links a nested report to the one containing
    /// it.
    /// </summary>
    internal class UnitReport
    {
        public UnitReport Parent;
        public XmlElement EltParent;
        public XmlElement Elt;
        /// <summary>
        /// Contient la ligne de données courante pour l'UnitReport
        /// </summary>
        public DataRow DrPrint;
        /// <summary>
        /// Document XML de l'état dans sa globalité
        /// </summary>
        public XmlDocument XmlDoc = new();
        /// <summary>
        /// Données sur lesquelles s'appuient les sections (titres dynamiques, variations de couleur de police ou de fond, etc.)
        /// </summary>
        public DataTable Datas = new();
        public List<PolyReportGroup> Groups = [];
        /// <summary>
        /// Pour gérer les variations de fond (gérée en base à partir de __<champ>)
        /// </summary>
        public List<string> BackColors = [];
        /// <summary>
        /// Pour gérer les variations de police (gérée en base à partir de __<champ>)
        /// </summary>
        public List<string> ForeColors = [];
        /// <summary>
        /// Pour gérer les variations de police (gérée en base à partir de __<champ>)
        /// </summary>
        public List<string> Fonts = [];
        /// <summary>
        /// Conservation dans une liste des éléments à supprimer qui peuvent apparaître 2 fois (ex: espaceaprescellules), 
        /// pour les supprimer proprement après avoir ajouté tous les éléments dans PolyReport. L'élement enfant est conservé dans la valeur du dictionnaire.
        /// </summary>
        public Dictionary<XmlElement, string> DoubleDelete = [];
        public bool ZeroNoVisible;
        public float Width;

        /// <summary>
        /// Points per millimetre (72 / 25.4), e.g. 210 mm gives 595.28 pt.
        /// </summary>
        public const float MmPt = 2.8346457f;

        /// <summary>
        /// This row belongs to the initial empty table; Init replaces Datas, so DrPrint stays bound
        /// to that first table until reassigned.
        /// </summary>
        public UnitReport() => DrPrint = Datas.NewRow();

        public void Init(PolyReport prs, PolyData pold, string id, string filter, UnitReport parent, XmlElement eltParent)
        {
            // Single quotes in id are doubled so the value stays inside the SQL literal.
            string xml = (string)pold.GetDataScalar("SELECT XML FROM POLYREPORT WHERE ID = '" + id.Replace("'", "''") + "'", false, false);
            string orderBy = "";
            // Le xml ne doit JAMAIS être null, s'il l'est c'est qu'il y a un problème de 
            // connexion ou que la requête a planté et il faut logger le problème.
            if (string.IsNullOrEmpty(xml)) return;

            Parent = parent;
            EltParent = eltParent;
            XmlDoc.LoadXml(xml);

            string sql = XmlDoc.SelectSingleNode("polyreport/params/sql")?.InnerText ?? "";
            DataTable dt = pold.GetDataQuery(sql, "", true, true, false);
            // Le datatable ne doit JAMAIS être null, s'il l'est c'est que la requête a planté et qu'il y a probablement un tableau qui n'existe plus dans la requêtte du filtrenon
            if (dt == null) return;

            ZeroNoVisible = General.GetBoolAtt((XmlElement)XmlDoc.SelectSingleNode("polyreport/params"), "zeronovisible");

            // Position of the last "ORDER BY " in the base query, -1 when absent; it is used to
            // cut the query text below.
            int iOrderBy = sql.ToUpper().LastIndexOf("ORDER BY ", System.StringComparison.InvariantCultureIgnoreCase);

            // First group in document order; AddGroup then follows only the chain of direct child
            // groups.
            Elt = (XmlElement)XmlDoc.SelectSingleNode("descendant::group");
            // S'il y a des regroupements, il y a une requêtte spécifique à chaque regroupement
            if (Elt != null)
                AddGroup(Elt, dt, ref orderBy);
            else
                // Le niveau minimum pour faire une requête est au niveau des détails de l'état
                Elt = (XmlElement)XmlDoc.SelectSingleNode("descendant::details");
            // On ne modifie pas la requête de base si elle n'est pas une requête SELECT
            if (iOrderBy > 0) orderBy += sql[iOrderBy..].ToUpper().Replace("ORDER BY", "");
            // Group sort keys come first, then the original ORDER BY tail. E.g. group field CLIENT
            // sorted desc plus "ORDER BY DATE" gives "ORDER BY [CLIENT] desc,  DATE" after alias
            // removal. Without an original tail the list ends with ", ", trimmed here.
            if (orderBy != "")
            {
                if (orderBy.EndsWith(", "))
                    orderBy = orderBy[..^2];
                orderBy = General.GetSQLStringWithoutAlias(orderBy);
                orderBy = "ORDER BY " + orderBy;
            }
            if (General.SQLIsSelect(sql))
            {
                // The base query loses its own ORDER BY and becomes subquery R, so the filter and
                // the combined ordering apply to the outer select. With no ORDER BY the whole text
                // is kept.
                sql = "SELECT R.* FROM (" + sql[..(iOrderBy == -1 ? sql.Length : iOrderBy)] + ") R";
                if (filter != "") sql += " WHERE " + filter;
                if (orderBy != "") sql += " " + orderBy;
            }
            // A failed query yields an empty table, so the column scan below and later row access
            // see no columns rather than null.
            Datas = pold.GetDataQuery(sql, "", true, false, false) ?? new DataTable();
            // On initialise les infos sur la page comme le format du papier
            if (Parent == null)
            {
                Elt = (XmlElement)XmlDoc.SelectSingleNode("polyreport/params/printersetting/page");
                if (Elt != null)
                {
                    // Page dimensions are stored in millimetres and converted to points; the A4
                    // fallback below is 210 x 297 mm in points.
                    prs.Width = General.GetFloatAtt(Elt, "width") * MmPt;
                    Width = prs.Width;
                    prs.Height = General.GetFloatAtt(Elt, "height") * MmPt;
                    prs.PDF.SetDefaultPageSize(new iText.Kernel.Geom.PageSize(prs.Width, prs.Height));
                }
                else
                {
                    // Format A4 par défaut
                    prs.Width = 595.27563f;
                    prs.Height = 841.8898f;
                    prs.PDF.SetDefaultPageSize(iText.Kernel.Geom.PageSize.A4);
                }
                Elt = (XmlElement)XmlDoc.SelectSingleNode("polyreport/params/printersetting/marge");
                if (Elt != null)
                {
                    prs.Doc.SetLeftMargin(General.GetFloatAtt(Elt, "left") * MmPt);
                    prs.Doc.SetTopMargin(General.GetFloatAtt(Elt, "top") * MmPt);
                    prs.Doc.SetRightMargin(General.GetFloatAtt(Elt, "right") * MmPt);
                    prs.Doc.SetBottomMargin(General.GetFloatAtt(Elt, "bottom") * MmPt);

                }
            }
            // Rechercher les variations de couleur et de police
            foreach (DataColumn dc in Datas.Columns)
            {
                // Matching ignores case, but names are stored lowercased, so lookups against these
                // lists must use lowercase names.
                if (dc.ColumnName.StartsWith("__backcolor__", System.StringComparison.CurrentCultureIgnoreCase))
                    BackColors.Add(dc.ColumnName.ToLower());
                if (dc.ColumnName.StartsWith("__forecolor__", System.StringComparison.CurrentCultureIgnoreCase))
                    ForeColors.Add(dc.ColumnName.ToLower());
                if (dc.ColumnName.StartsWith("__font__", System.StringComparison.CurrentCultureIgnoreCase))
                    Fonts.Add(dc.ColumnName.ToLower());
            }
        }

        /// <summary>
        /// Ajoute le regroupement à la liste des groupes et s'appel lui-même en recursivité pour créer tous les sous-groupes
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="dt"></param>
        /// <param name="orderBy"></param>
        private void AddGroup(XmlElement elt, DataTable dt, ref string orderBy)
        {
            // Ends the recursion when a group has no child group.
            if (elt == null) return;
            string fieldName = elt.GetAttribute("fieldname");
            // A group field is added only if it is a column of the base query and not already
            // listed; it is bracketed and followed by ", " for the next key.
            if (dt.Columns.Contains(fieldName) && !orderBy.Contains('[' + fieldName + ']'))
                orderBy += $"[{fieldName}]{(General.GetStringAtt(elt, "sort") == "desc" ? " desc" : "")}, ";
            if (General.GetStringAtt(elt, "sort2") != "")
            {
                // sort2 is appended as written, with no column check.
                orderBy += General.GetStringAtt(elt, "sort2") + ", ";
            }
            Groups.Add(new PolyReportGroup(elt, this));
            AddGroup((XmlElement)elt.SelectSingleNode("group"), dt, ref orderBy);
        }

        /// <summary>
        /// Retourne dans une liste toutes les datarows nécessaires pour cet état, l'état courant et les éventuels états parents
        /// ceci afin de profiter des colonnes disponibles dans ces états pour pouvoir faire des conditions sur ces colonnes dans
        /// le polymorphe ou diverses actions dans le PolyViewer
        /// </summary>
        /// <param name="drs"></param>
        /// <returns></returns>
        public List<DataRow> GetDataRows(List<DataRow> drs)
        {
            // Rows are collected from the current report first, then up through each parent, so
            // the root row comes last.
            if (DrPrint != null) drs.Add(DrPrint);
            Parent?.GetDataRows(drs);
            return drs;
        }
    }
}
