/*
 * Helpers for form and menu definitions kept as XML and for the data rows they edit: creating new
 * rows with keys, copied values, evaluated defaults and parent links, re-evaluating defaults after
 * a field changes, grouping values with counts, and storing compact XML_PZ copies of definitions.
 * GetNewDataRow applies its steps in a fixed order, so a default or parent link overrides a value
 * copied from the base row. SetPolymorphePZ and SetPolyMenuPZ each make sure XML_PZ exists, build
 * a reduced XML string with SetCleanCol or the recursive SetPolyAction, then update the row by ID.
 * SetPolyMenuPZ resets the shared icons dictionary before SetPolyAction fills it, and then writes
 * its contents after the menus.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Drawing = System.Drawing;
using System.Data;
using DataTable = System.Data.DataTable;

namespace PridaRen.Polymorphe
{
    public static class PolymorpheFunctions
    {
        /// <summary>
        /// Maps a sequential id ("0", "1", ...) to a resized base64 PNG so each distinct icon is
        /// written once in the &lt;icons&gt; block; reset by SetPolyMenuPZ and filled by
        /// SetPolyAction.
        /// </summary>
        private static Dictionary<string, string>? icons;

        /// <summary>
        /// Creates a row for dt without adding it to the table; links holds parent-to-child field
        /// pairs and rDatas is handed to ReplaceAcc when defaults are evaluated.
        /// </summary>
        public static DataRow GetNewDataRow(DataTable dt, XmlElement? xml, DataRow? baseCopy, DataRow? parentDr, string links, List<DataRow>? rDatas)
        {
            DataRow nRow = dt.NewRow();
            // Guid columns that are non-nullable, or named NOMENCLATURE, get a new Guid unless
            // NewRow already supplied a value.
            foreach (DataColumn column in dt.Columns)
                if (nRow[column.ColumnName] == DBNull.Value && column.DataType == typeof(Guid) && (!column.AllowDBNull || column.ColumnName == "NOMENCLATURE"))
                    nRow[column.ColumnName] = Guid.NewGuid();

            if (baseCopy != null)
            {
                foreach (DataColumn column in dt.Columns)
                {
                    // Unique columns are not copied, so the new row keeps its own values, except
                    // in TableStructure where every column present in baseCopy is copied.
                    if (!column.Unique || dt.TableName == "TableStructure")
                    {
                        if (baseCopy.Table.Columns.Contains(column.ColumnName))
                        {
                            // For BESOIN, ID_PARENT and CLE keep the new row's values rather than
                            // the source's.
                            if (dt.TableName != "BESOIN" || (column.ColumnName != "ID_PARENT" && column.ColumnName != "CLE")) // On one cas particulier des besoins
                                nRow[column.ColumnName] = baseCopy[column.ColumnName];

                            // Audit fields are reset whatever the source held: creation date and
                            // creator come from General.Pold, and the modification fields are
                            // cleared.
                            if (column.ColumnName == "DATE_CREATION")
                                nRow[column.ColumnName] = General.Pold.GetDate();
                            else if (column.ColumnName == "CREATEUR")
                                nRow[column.ColumnName] = General.Pold.Username;
                            else if (column.ColumnName == "DATE_MODIFICATION" || column.ColumnName == "CREATEUR_MODIFICATION")
                                nRow[column.ColumnName] = DBNull.Value;
                        }
                    }
                    // A Guid ID is regenerated after the copy, even in TableStructure where the
                    // source ID was just copied.
                    if (column.ColumnName == "ID" && column.DataType == typeof(Guid))
                        nRow[column.ColumnName] = Guid.NewGuid();
                }
            }

            if (xml != null)
            {
                // Each cell or column carrying defaultvalue sets the column named by its field
                // attribute with braces stripped, e.g. field="{PRIX}" targets PRIX; the expression
                // goes through ReplaceAcc, then CompileFunction, with the flag set for boolean
                // columns.
                foreach (var e in xml.SelectNodes("descendant::cell[@defaultvalue] | descendant::column[@defaultvalue]")?.OfType<XmlElement>() ?? Array.Empty<XmlElement>())
                {
                    // A failure on one default, such as a value that does not fit the column type,
                    // skips only that element.
                    try
                    {
                        // Columns[name] returns null for an unknown name, which skips the element.
                        DataColumn? c = nRow.Table.Columns[e.GetAttribute("field").Replace("{", "").Replace("}", "")];
                        if (c == null)
                            continue;

                        nRow[c.ColumnName] = General.Pold.CompileFunction(General.ReplaceAcc(rDatas, e.GetAttribute("defaultvalue"), true, "{", "}", true, true), c.DataType == typeof(bool));
                    }
                    catch { }
                }
            }

            if (parentDr != null && links != null)
            {
                // links looks like "A¶B¦C¶D": each pair copies parentDr[A] into nRow[B]; a pair
                // without a separator or naming an unknown column is skipped by the catch.
                foreach (string lo in links.Split("¦"))
                {
                    try
                    {
                        string[] eq = lo.Split("¶");
                        nRow[eq[1]] = parentDr[eq[0]];
                    }
                    catch { }
                }
            }

            return nRow;
        }
        /// <summary>
        /// Re-evaluates only defaults whose expression references the validated field as {FIELD} or
        /// {TABLE.FIELD}; e.g. with field QTE on table LIGNE, "{QTE}*2" and "{LIGNE.QTE}*2" both
        /// qualify, "{PRIX}" does not.
        /// </summary>
        public static void ControlDefaultValueAfterValidate(XmlDocument? xml, DataRow dr, string fieldValidated, List<DataRow>? rDatas)
        {
            if (xml == null) return;

            string r, s;
            foreach (var e in xml.SelectNodes("descendant::cell[@defaultvalue] | descendant::column[@defaultvalue]")?.OfType<XmlElement>() ?? Array.Empty<XmlElement>())
            {
                s = e.GetAttribute("defaultvalue");
                if (s.Contains($"{{{fieldValidated}}}") || s.Contains($"{{{dr.Table.TableName}.{fieldValidated}}}"))
                {
                    r = s;
                    s = $"{General.Pold.CompileFunction(General.ReplaceAcc(rDatas, s, false, "{", "}", true, true), false)}";
                    // The result is stored only when it is non-empty and differs from the raw
                    // expression text.
                    if (s != "" && r != s)
                        dr[e.GetAttribute("field").Replace("{", "").Replace("}", "")] = s;
                }
            }
        }
        /// <summary>
        /// Returns one row per distinct value of fieldName with its count, in order of first
        /// appearance; e.g. values A, A, B give (A, 2) and (B, 1). Null and DBNull both group under
        /// "". SELECTED is left null.
        /// </summary>
        public static DataTable GetDedoubleValue(List<DataRow> drs, string fieldName)
        {
            DataTable myDt2 = new DataTable();
            myDt2.Columns.Add("VALUE", typeof(string));
            myDt2.Columns.Add("OCCURS", typeof(int));
            myDt2.Columns.Add("SELECTED", typeof(bool));
            myDt2.Columns.Add("__BackColor__VALUE");
            myDt2.Columns.Add("__ForeColor__VALUE");

            var groupedValues = from myRow in drs.AsEnumerable()
                                group myRow by myRow[fieldName]?.ToString() ?? "" into grp
                                select new { Value = grp.Key, Count = grp.Count() };

            string v;
            DataRow newRow;
            foreach (var wv in groupedValues)
            {
                v = wv.Value ?? "";
                newRow = myDt2.NewRow();
                newRow["VALUE"] = v;
                newRow["OCCURS"] = wv.Count;
                // For a back or fore colour field the value is also copied into the matching
                // colour column, an empty value becoming DBNull.
                if (fieldName.StartsWith("__backcolor__", StringComparison.InvariantCultureIgnoreCase))
                    newRow["__BackColor__VALUE"] = v != "" ? v : DBNull.Value;
                if (fieldName.StartsWith("__forecolor__", StringComparison.InvariantCultureIgnoreCase))
                    newRow["__ForeColor__VALUE"] = v != "" ? v : DBNull.Value;
                myDt2.Rows.Add(newRow);
            }

            return myDt2;
        }

        /// <summary>
        /// Returns the first column definition in POLYMORPHE3 whose field attribute is {field}, as
        /// an XML string, or "" when none is found.
        /// </summary>
        public static string GetXmlColumnCellModel(string? field, string tableMain)
        {
            // Only an empty string returns early; a null field builds a query for field "{}".
            if (field == "")
                return "";

            string q = $"SELECT TOP 1 XML FROM (SELECT XML.query('/polymorphe/polygrid/columns/column[@field=\"{{{field?.Replace("'", "''")}}}\"]') XML, DATE_MODIFICATION, ";
            // With tableMain given, rows whose XML contains <tablemain>tableMain</tablemain> get
            // TRI 0 and sort first; ties, and every row when tableMain is empty, fall back to the
            // oldest DATE_MODIFICATION.
            q += tableMain == "" ? "0" : $"IIF(CONVERT(Nvarchar(MAX), XML) LIKE '%<tablemain>{tableMain.Replace("'", "''")}</tablemain>%', 0, 1)"; // On donne la priorité aux XML qui ont "tableMain"
            // XML.query yields an empty result for rows with no matching column, and this filter
            // drops those rows.
            q += $" TRI FROM POLYMORPHE3) R WHERE ISNULL(CONVERT(Nvarchar(MAX), R.XML),'') <> '' ";
            q += "ORDER BY R.TRI, R.DATE_MODIFICATION";
            string v = (string?)General.Pold.GetDataScalar(q, false, false, 30000) ?? "";
            // If no grid column matches, the same query is rerun against row cells of the polyrows
            // layout.
            if (v == "")
            {
                q = q.Replace("/polymorphe/polygrid/columns/column", "/polymorphe/polygrid/polyrows/row/cell");
                v = (string?)General.Pold.GetDataScalar(q, false, false, 30000) ?? "";
            }
            return v;
        }

        /// <summary>
        /// Stores a reduced copy of a form definition in POLYMORPHE3.XML_PZ for the row whose ID is
        /// id.
        /// </summary>
        public static void SetPolymorphePZ(string id, XmlDocument xmlPx)
        {
            // Any failure, including in the schema step or the update, ends the call without
            // storing anything.
            try
            {
                if (xmlPx.DocumentElement == null) return;
                // Makes sure XML_PZ has the xml type: it stops when the column is already xml,
                // drops it when it has another type, then adds it.
                General.Pold.ExecuteQuery("IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMORPHE3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE = 'xml') RETURN\r\n" +
                    "IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMORPHE3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE <> 'xml') ALTER TABLE POLYMORPHE3 DROP COLUMN XML_PZ\r\n" +
                    "ALTER TABLE POLYMORPHE3 ADD XML_PZ Xml", false, 0);

                // On mets les data essentielles (colonnes et menus)
                StringBuilder xml = new StringBuilder("<polymorphe>");
                string ww;
                string ac = "Action/actionlist/DocumentElement/actionlist/";

                // Head
                if (xmlPx.DocumentElement.SelectSingleNode("head") is XmlElement eHead)
                {
                    // splitinverse is kept only when it equals "true" ignoring case, and is
                    // written in lower case.
                    var v = eHead.GetAttribute("splitinverse").Equals("true", StringComparison.CurrentCultureIgnoreCase) ? "true" : "false";
                    v = v.Equals("true", StringComparison.CurrentCultureIgnoreCase) ? "true" : "false";
                    if (v == "true")
                        xml.Append("<head splitinverse=\"true\">");
                    else
                        xml.Append("<head>");
                    // Attach polymorphe
                    foreach (XmlElement el in eHead)
                    {
                        // Head children other than attachpol are copied as they are; each
                        // attachpol child is reduced to its hidden, title and parameters content
                        // under its own element name.
                        if (el.Name != "attachpol")
                        {
                            xml.Append(el.OuterXml);
                            continue;
                        }
                        xml.Append("<attachpol>");
                        foreach (XmlElement el1 in el.ChildNodes)
                        {
                            xml.Append($"<{el1.Name}>");

                            // hidden
                            ww = el1.SelectSingleNode("hidden")?.InnerXml ?? "";
                            if (ww != "")
                                xml.Append($"<hidden>{ww}</hidden>");

                            // Title
                            ww = el1.SelectSingleNode("Action/params/DocumentElement/actionparams/TITLE")?.InnerXml ?? "";
                            if (ww != "")
                                xml.Append($"<title>{ww}</title>");

                            // Parameters
                            ww = el1.SelectSingleNode(ac + "/PARAMETERS")?.InnerXml ?? "";
                            // The parameters path combines ac, which ends in a slash, with
                            // "/PARAMETERS", giving a double slash that matches PARAMETERS at any
                            // depth below actionlist.
                            if (ww != "")
                                xml.Append($"<pars>{ww}</pars>");

                            xml.Append($"</{el1.Name}>");
                        }
                        xml.Append("</attachpol>");
                    }
                    xml.Append("</head>");
                }

                // Grid forms take polygrid/columns and are written as <cols>; otherwise polyrows
                // is used and written as <rows>, left empty when that node is also absent.
                bool isCols = false;
                XmlElement? eleCols = xmlPx.DocumentElement.SelectSingleNode("polygrid/columns") as XmlElement;
                if (eleCols != null)
                    isCols = true;
                else
                    eleCols = xmlPx.DocumentElement.SelectSingleNode("polyrows") as XmlElement;
                xml.Append(isCols ? "<cols>" : "<rows>");
                if (eleCols != null)
                {
                    foreach (XmlElement e in eleCols.ChildNodes)
                    {
                        if (isCols)
                        {
                            SetCleanCol(xml, e);
                            continue;
                        }
                        // row
                        ww = e.GetAttribute("title");
                        // Only children whose markup contains field="{ are kept, each in its own
                        // <row> with the parent's title; a cell is cleaned directly, and for any
                        // other child its children are cleaned one by one.
                        foreach (XmlElement e1 in e.ChildNodes)
                        {
                            if (!e1.OuterXml.Contains("field=\"{", StringComparison.CurrentCultureIgnoreCase))
                                continue;

                            xml.Append($"<row title=\"{XmlUtilities.GetEscapeXml(ww)}\">");
                            if (e1.Name == "cell")
                                SetCleanCol(xml, e1);
                            else
                            {
                                foreach (XmlElement e2 in e1.ChildNodes)
                                    SetCleanCol(xml, e2);
                            }
                            xml.Append("</row>");
                        }
                    }
                }
                xml.Append(isCols ? "</cols>" : "</rows>");

                xml.Append("</polymorphe>");
                // Single quotes in the XML and the id are doubled so they stay inside the SQL
                // string literals.
                General.Pold.ExecuteQuery($"UPDATE POLYMORPHE3 SET XML_PZ = '{xml.ToString().Replace("'", "''")}', DATE_MODIFICATION = GETDATE() WHERE ID = '{id.Replace("'", "''")}'", false, 0);
            }
            catch { }
        }

        /// <summary>
        /// Stores a reduced copy of a menu definition in POLYMENU3.XML_PZ. An XDimension root
        /// keeps, for each child with a PARAMETERS node, its name and that text as a pars
        /// attribute; other roots pass each child through SetPolyAction and end with an
        /// &lt;icons&gt; block when any icon was seen.
        /// </summary>
        public static void SetPolyMenuPZ(string id, XmlDocument xmlPx)
        {
            try
            {
                // Reset before the early return, so icon ids start again from 0 on each call.
                icons = new Dictionary<string, string>();

                if (xmlPx.DocumentElement == null) return;
                General.Pold.ExecuteQuery("IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMENU3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE = 'xml') RETURN\r\n" +
                    "IF EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'POLYMENU3' AND COLUMN_NAME = 'XML_PZ' AND DATA_TYPE <> 'xml') ALTER TABLE POLYMENU3 DROP COLUMN XML_PZ\r\n" +
                    "ALTER TABLE POLYMENU3 ADD XML_PZ Xml", false, 0);

                bool isXd = xmlPx.DocumentElement.Name == "XDimension";

                // On met les data essentielles (colonnes et menus)
                StringBuilder xml = new StringBuilder(isXd ? "<xd>" : "<polymenu>");
                foreach (XmlElement e in xmlPx.DocumentElement.ChildNodes)
                {
                    if (isXd)
                    {
                        if (e.SelectSingleNode("Action/actionlist/DocumentElement/actionlist/PARAMETERS") is XmlElement ePars)
                            xml.Append($"<{e.Name} pars=\"{XmlUtilities.GetEscapeXml(ePars.InnerText)}\"/>");
                        continue;
                    }
                    SetPolyAction(e, xml);
                }
                if (icons.Count > 0)
                {
                    xml.Append($"<icons>");
                    foreach (var kv in icons)
                        xml.Append($"<icon><id>{kv.Key}</id><val>{kv.Value}</val></icon>");
                    xml.Append($"</icons>");
                }
                xml.Append(isXd ? "</xd>" : "</polymenu>");

                General.Pold.ExecuteQuery($"UPDATE POLYMENU3 SET XML_PZ = '{xml.ToString().Replace("'", "''")}', DATE_MODIFICATION = GETDATE() WHERE ID = '{id.Replace("'", "''")}'", false, 0);
            }
            catch { }
        }

        /// <summary>
        /// Writes one &lt;menu&gt; for an action element and recurses into subactions. A raccourci
        /// attribute produces only a shortcut menu, and an element without actionparams gives an
        /// empty &lt;menu&gt;&lt;/menu&gt; whose action list and subactions are ignored.
        /// </summary>
        static void SetPolyAction(XmlElement e, StringBuilder sb)
        {
            if (e.GetAttribute("raccourci") != "")
            {
                sb.Append($"<menu shortcut=\"{XmlUtilities.GetEscapeXml(e.GetAttribute("raccourci"))}\"/>");
                return;
            }
            sb.Append("<menu>");
            if (e.SelectSingleNode("params/DocumentElement/actionparams") is XmlElement ep)
            {
                sb.Append("<pars>");
                string? v;
                foreach (XmlElement e1 in ep.ChildNodes)
                {
                    if (e1.Name == "__system__rowheight")
                        continue;

                    v = e1.InnerXml;
                    // An icon is decoded from base64, redrawn at 48x48 as PNG at 72 dpi, then
                    // replaced by the id of an equal entry in icons, or by a new id equal to the
                    // current count; e.g. the third distinct icon gets "2".
                    if (e1.Name == "ICON")
                    {
                        byte[] bin = Convert.FromBase64String(e1.InnerXml);
                        bin = ResizeImage(bin, 48, 48, 72);
                        v = Convert.ToBase64String(bin);
                        if (icons != null)
                        {
                            string iconID = "";
                            foreach (var el in icons)
                            {
                                if ((el.Value ?? "") == v)
                                {
                                    iconID = el.Key;
                                    break;
                                }
                            }
                            if (iconID == "")
                            {
                                iconID = $"{icons.Count}";
                                icons.Add(iconID, v);
                            }
                            v = iconID;
                        }
                    }
                    // Parameter element names are written in lower case.
                    sb.Append($"<{e1.Name.ToLower()}>{v}</{e1.Name.ToLower()}>");
                }
                sb.Append("</pars>");

                // ActionList
                var ndl = e.SelectNodes("actionlist/DocumentElement");
                if (ndl != null)
                {
                    sb.Append("<acs>");
                    foreach (XmlElement e1 in ndl)
                    {
                        foreach (XmlElement e2 in e1.ChildNodes)
                        {
                            sb.Append("<ac>");
                            foreach (XmlElement e3 in e2.ChildNodes)
                            {
                                if (e3.Name == "__system__rowheight" || e3.Name == "ID")
                                    continue;

                                // Names are lowercased, then any "action" becomes "type" and
                                // "parameters" becomes "pars", e.g. ACTION gives type and
                                // PARAMETERS gives pars; ID was skipped above.
                                v = e3.Name.ToLower().Replace("action", "type").Replace("parameters", "pars");
                                sb.Append($"<{v}>{e3.InnerXml}</{v}>");
                            }
                            sb.Append("</ac>");
                        }
                    }
                    sb.Append("</acs>");
                }

                // SubActions
                if (e.SelectSingleNode("subactions") is XmlElement es)
                {
                    sb.Append("<subactions>");
                    foreach (XmlElement e1 in es.ChildNodes)
                        SetPolyAction(e1, sb);
                    sb.Append("</subactions>");
                }

                // Menu Visibility
                if (e.SelectSingleNode("menuvisibility") is XmlElement esm)
                    sb.Append($"{esm.OuterXml}");

                // auto-START
                if (e.SelectSingleNode("autostart") is XmlElement ess)
                    sb.Append($"{ess.OuterXml}");
            }

            sb.Append("</menu>");
        }
        /// <summary>
        /// Stretches the image to exactly width by height, ignoring its aspect ratio, with fast
        /// low-quality drawing, and returns PNG bytes; dpi only sets the stored resolution. Bytes
        /// that are not an image make Image.FromStream throw.
        /// </summary>
        public static byte[] ResizeImage(byte[] b, int width, int height, float dpi)
        {
            using (MemoryStream strm = new MemoryStream(b))
            {
                // The source stream stays open until the image is disposed, because an Image read
                // from a stream needs that stream while in use.
                using (Drawing.Image img = Drawing.Image.FromStream(strm))
                {
                    using Drawing.Bitmap res = new Drawing.Bitmap(width, height);
                    res.SetResolution(dpi, dpi);
                    using (Drawing.Graphics g = Drawing.Graphics.FromImage(res))
                    {
                        g.CompositingQuality = Drawing.Drawing2D.CompositingQuality.HighSpeed;
                        g.InterpolationMode = Drawing.Drawing2D.InterpolationMode.Low;
                        g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.HighSpeed;
                        g.DrawImage(img, 0, 0, width, height);
                    }

                    using (var ms = new MemoryStream())
                    {
                        res.Save(ms, Drawing.Imaging.ImageFormat.Png);
                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Copies a column or cell as &lt;col&gt; with its inner XML and its attributes, each value
        /// escaped with GetEscapeXml, omitting the attributes whose values are checked below.
        /// </summary>
        static void SetCleanCol(StringBuilder sb, XmlElement elt)
        {
            sb.Append($"<col");
            foreach (XmlAttribute att in elt.Attributes)
            {
                // Font family and weight are compared ignoring case, while size and alignments
                // must match exactly, so "Left" is still written.
                if (att.Name == "font-family" && att.Value.Equals("Arial", System.StringComparison.CurrentCultureIgnoreCase))
                    continue;

                if (att.Name == "font-size" && att.Value == "11")
                    continue;

                if (att.Name == "font-weight" && att.Value.Equals("Normal", System.StringComparison.CurrentCultureIgnoreCase))
                    continue;

                if (att.Name == "text-align" && att.Value == "left")
                    continue;

                if (att.Name == "vertical-align" && att.Value == "middle")
                    continue;

                sb.Append($" {att.Name}=\"{XmlUtilities.GetEscapeXml(att.Value)}\"");
            }
            sb.Append('>');
            sb.Append(elt.InnerXml);
            sb.Append("</col>");
        }

    }
}
