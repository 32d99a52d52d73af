/*
 * Describes one grid column, built either from a bare field name or from an XML column element,
 * and resolves its look and behaviour for a given data row. Each constructor reads the static
 * settings, fills a default horizontal alignment from the data type, then scans the table schema
 * once for per-row override columns whose names start with a double-underscore prefix. The
 * row-taking accessors read those override columns, first the field-specific name, then usually a
 * group name, then the catch-all name, and fall back to the static settings. The position setters
 * keep the right and bottom edges in step with left, width, top and height.
 */
using DocumentFormat.OpenXml;
using System;
using System.Data;
using System.Xml;

namespace PridaRen.Polymorphe
{
    public class PolyColumn
    {
        /// <summary>
        /// Si la colonne est obtenue d'un élément XmlPolyGridColumn, conserver l'élément d'origine
        /// </summary>
        public XmlElement Elt = null;
        public string Field;
        public string Display;
        public string Title;
        public string TitleRow;
        /// <summary>
        /// Holds the bound data column, or null when the field is not in the table. A null here
        /// turns off the type tests and the alignment defaults.
        /// </summary>
        public DataColumn Column = null;
        /// <summary>
        /// requete sql retournant deux colonnes, valeur et libellé : <valeur, libellé>
        /// </summary>
        public string Sql;
        public DataTable SqlDt;
        public decimal TotalResult;
        public bool SqlListOnly = true;
        public string SqlSearchFields = "";
        public bool SqlRefreshOnOpen = false;
        public bool SqlMultipleSelect = false;
        public string SqlFieldResult = "";
        public string SqlMap = "";
        /// <summary>
        /// Only field-name columns keep "sum". The XML constructor replaces it with the totalcolumn
        /// attribute, which is empty when the attribute is absent.
        /// </summary>
        public string ViewTotalColumn = "sum";
        /// <summary>
        /// Both colours stay null unless the XML gives the attribute. BackColor treats a null
        /// static colour as permission to apply the read-only shading.
        /// </summary>
        private readonly HexBinaryValue backColor;
        private readonly HexBinaryValue foreColor;
        /// <summary>
        /// Le format défini dans les paramêtres de la colonne sous la forme " f1;f2..", f étant une clé de fmt
        /// </summary>
        private readonly PolyFont font = new ("Arial", 11, false, false, false);
        public string HorizontalAlign = "";
        /// <summary>
        /// The XML constructor overwrites this with the vertical-align attribute, so it becomes
        /// empty when that attribute is absent.
        /// </summary>
        public string VerticalAlign = "center";
        /// <summary>
        /// Le format de base défini pour cette colonne sous la forme " f1;f2..", f étant une clé de fmt
        /// </summary>
        public readonly string BaseFormat;
        public enum ViewMultiplePosition { None, Image, Title, Body }
        /// <summary>
        /// Set only from the viewmultiple attribute. Field-name columns keep None.
        /// </summary>
        public ViewMultiplePosition ViewMultiple = ViewMultiplePosition.None;

        /// <summary>
        /// Le format en cours
        /// </summary>
        private readonly string format;
        /// <summary>
        /// Définir le type de processus hyperlien
        /// </summary>
        public bool Ishyperlink = false;
        public bool IsColorCell = false;
        /// <summary>
        /// Field-name columns keep these defaults. The XML constructor assigns each flag from its
        /// attribute, so hidden3D is true only for columns built from a field name unless the
        /// attribute says otherwise.
        /// </summary>
        private readonly bool readOnly = false;
        private readonly bool secure = false;
        private readonly bool required = false;
        private readonly bool alwaysActive = false;
        private readonly bool hidden = false;
        /// <summary>
        /// Pour la gestion d'affichage de colonne en consultation, affichage véhiculé par le serveur
        /// </summary>
        public bool HiddenDynamic = false;
        public bool Freeze = false;
        private readonly bool hidden3D = true;
        public string Group;
        public string Help;
        /// <summary>
        /// Right and Bottom are recomputed only when a setter runs. With the initial values, Bottom
        /// reads 0 even though the height is 30, until Top or Height is assigned.
        /// </summary>
        private float left;
        private float right;
        private float top;
        private float bottom;
        private float width = 0;
        private float height = 30;

        /// <summary>
        /// Set once by Variation from the constructor's table. When true, the matching accessor
        /// looks in the row instead of returning the static value.
        /// </summary>
        private bool varBackColor = false;
        private bool varForeColor = false;
        private bool varFont = false;
        private bool varFormat = false;
        private bool varReadOnly = false;
        private bool varRequired = false;
        private bool varHidden = false;
        private bool varHidden3D = false;
        private bool varAlwaysActive = false;
        private bool varSecure = false;
        /// <summary>
        /// Tied to the fixed column names SOLDE, __SOLDE and INACTIF, which drive the built-in
        /// read-only shading and the inactive text colour.
        /// </summary>
        private bool hasFieldSolde = false;
        private bool hasFieldSolde2 = false;
        private bool hasFieldInactif = false;

        public int Row;
        public float WidthBase = 100;
        /// <summary>
        /// The XML constructor uses -1 to mean automatic height when no height is given.
        /// </summary>
        public float HeightBase = 30;

        public bool IsField { get => Column != null; }

        public bool IsBoolean { get => Column != null && Column.DataType == typeof(bool); }
        public bool IsDateTime { get => Column != null && (Column.DataType == typeof(DateTime) || Column.DataType == typeof(DateOnly) || Column.DataType == typeof(TimeOnly)); }
        /// <summary>
        /// Only these five CLR types count here. Alignment uses a separate numeric test.
        /// </summary>
        public bool IsNumeric { get => Column != null && (Column.DataType == typeof(int) || Column.DataType == typeof(long) || Column.DataType == typeof(float) || Column.DataType == typeof(double) || Column.DataType == typeof(decimal)); }
        public bool IsImage { get => Column != null && Column.DataType == typeof(byte[]); }

        /// <summary>
        /// Each setter derives the far edge from the other stored value, so the order of assignment
        /// does not matter. For example, Width 50 then Left 10 gives Right 60, and Left 10 then
        /// Width 50 also gives Right 60.
        /// </summary>
        public float Left { get => left; set { left = value; right = width + value; } }
        public float Width { get => width; set { width = value; right = left + value; } }
        public float Right { get => right; }
        /// <summary>
        /// Works the same way as Left: setting Top 5 with Height 30 makes Bottom 35.
        /// </summary>
        public float Top { get => top; set { top = value; bottom = height + value; } }
        public float Height { get => height; set { height = value; bottom = top + value; } }
        public float Bottom { get => bottom; }

        /// <summary>
        /// Uses the field name for every label. The static flags and colours stay at their declared
        /// defaults. Group stays null, so the group-level override names end with the bare prefix.
        /// </summary>
        public PolyColumn(string field, DataTable dt)
        {
            Field = field;
            Display = field;
            Title = field;
            TitleRow = field;
            Column = dt.Columns.Contains(Field) ? dt.Columns[Field] : null;
            Alignment();
            Variation(dt);
        }

        /// <summary>
        /// Order matters: Group and the alignment attributes are read before Alignment and
        /// Variation run, because both depend on them.
        /// </summary>
        public PolyColumn(XmlElement elt, DataTable dt)
        {
            Elt = elt;
            Field = XmlUtilities.GetValidXml(elt.GetAttribute("field"));
            // A field is bound to a data column only when it is written in braces, such as
            // {AMOUNT}, and that name exists in the table. Otherwise Column stays null and IsField
            // is false.
            if (Field.StartsWith('{') && Field.EndsWith('}'))
            {
                // Removes every brace, not just the outer pair.
                Field = Field.Replace("{", "").Replace("}", "");
                if (dt.Columns.Contains(Field))
                    Column = dt.Columns[Field];
            }
            // The labels fall back in a chain, Display to Field, Title to Display, TitleRow to
            // Title, so a lone field attribute fills all four.
            Display = XmlUtilities.GetValidXml(elt.GetAttribute("display"));
            if (Display == "") Display = Field;
            Title = XmlUtilities.GetValidXml(elt.GetAttribute("title"));
            if (Title == "") Title = Display;
            Group = XmlUtilities.GetValidXml(elt.GetAttribute("group"));
            TitleRow = XmlUtilities.GetValidXml(elt.GetAttribute("titlerow"));
            if (TitleRow == "") TitleRow = Title;
            
            // A colour is parsed only when its attribute is non-empty. An absent attribute leaves
            // the static colour null.
            string getAttFormated = elt.GetAttribute("backcolor") ?? "";
            if (getAttFormated != "") this.backColor = General.GetHexBinaryRgbColor(getAttFormated, null);
            getAttFormated = elt.GetAttribute("forecolor") ?? "";
            if (getAttFormated != "") this.foreColor = General.GetHexBinaryRgbColor(getAttFormated, null);
            // When no font attributes are given, the family falls back to Arial and the size to
            // 11, which reproduces the default font.
            getAttFormated = elt.GetAttribute("font-family");
            if (getAttFormated == "") getAttFormated = "Arial";
            double size = (double)General.GetDecimalAtt(elt, "font-size");
            if (size == 0) size = 11;
            // Only the exact values bold, italic and underline switch these styles on. Any other
            // value leaves them off.
            bool bold = elt.GetAttribute("font-weight") == "bold";
            bool italic = elt.GetAttribute("font-style") == "italic";
            bool underline = elt.GetAttribute("text-decoration") == "underline";
            font = new PolyFont(getAttFormated, size, bold, italic, underline);
            BaseFormat = XmlUtilities.GetValidXml(elt.GetAttribute("format"));
            // The format is read-only after construction. Per-row changes come only through
            // override columns in Format.
            format = BaseFormat;
            readOnly = General.GetBoolAtt(elt, "readonly");
            required = General.GetBoolAtt(elt, "required");
            secure = General.GetBoolAtt(elt, "secure");
            hidden = General.GetBoolAtt(elt, "hidden");
            Freeze = General.GetBoolAtt(elt, "freeze");
            hidden3D = General.GetBoolAtt(elt, "hidden3d");
            alwaysActive = General.GetBoolAtt(elt, "alwaysactive");
            Ishyperlink = General.GetBoolAtt(elt, "hypertext");
            IsColorCell = General.GetBoolAtt(elt, "cellcolor");
            ViewTotalColumn = elt.GetAttribute("totalcolumn");
            WidthBase = (float)General.GetDecimalAtt(elt, "width");
            HeightBase = (float)General.GetDecimalAtt(elt, "height");
            if(HeightBase == 0) HeightBase = -1; //si height n'est pas définis, alors il est de hauteur automatique
            // These are read before Alignment runs, so an explicit text-align attribute always
            // wins over the type-based default.
            HorizontalAlign = elt.GetAttribute("text-align");
            VerticalAlign = elt.GetAttribute("vertical-align");
            Alignment();
            Help = XmlUtilities.GetValidXml(elt.GetAttribute("help"));
            Variation(dt);

            // The list element is optional. Without it, Sql stays null and the list settings keep
            // their defaults.
            XmlElement eltList = (XmlElement)elt.SelectSingleNode("list");
            if (eltList != null)
            {
                Sql = XmlUtilities.GetValidXml(eltList.GetAttribute("sql"));
                SqlListOnly = General.GetBoolAtt(eltList, "listonly");
                SqlRefreshOnOpen = General.GetBoolAtt(eltList, "refreshonopen");
                SqlSearchFields = eltList?.GetAttribute("searchfields") ?? "";
                SqlMultipleSelect = General.GetBoolAtt(eltList, "multiple");
                SqlFieldResult = eltList?.GetAttribute("fieldresult") ?? "";
                SqlMap = eltList?.GetAttribute("map") ?? "";               
            }

            // Any absent or unrecognised value maps to None.
            switch(elt.GetAttribute("viewmultiple"))
            {
                case "image": ViewMultiple = ViewMultiplePosition.Image; break;
                case "title": ViewMultiple = ViewMultiplePosition.Title; break;
                case "body": ViewMultiple = ViewMultiplePosition.Body; break;
                default: ViewMultiple = ViewMultiplePosition.None; break;
            }
        }

        /// <summary>
        /// Fills only an empty HorizontalAlign: numeric columns get right and date or time columns
        /// get center. Every other type, and an unbound column, stays empty.
        /// </summary>
        private void Alignment()
        {
            if (General.ColumnIsNumeric(Column) && HorizontalAlign == "")
                HorizontalAlign = "right";
            else if ((Column?.DataType == typeof(DateTime) || Column?.DataType == typeof(DateOnly) || Column?.DataType == typeof(TimeOnly)) && HorizontalAlign == "")
                HorizontalAlign = "center";
        }

        /// <summary>
        /// Reads only the schema, once. Rows passed to the accessors later must come from a table
        /// with the same columns, because BackColor and ForeColor index SOLDE, __SOLDE and INACTIF
        /// without checking again.
        /// </summary>
        private void Variation(DataTable dt)
        {
            DataColumnCollection dcc = dt.Columns;
            // A flag is true if any of the field, group or all forms exists, even when a given row
            // holds an empty value there.
            varBackColor = dcc.Contains("__backcolor__" + Field) || dcc.Contains("__backcolor__Group__" + Group) || dcc.Contains("__backcolor__all");
            varForeColor = dcc.Contains("__forecolor__" + Field) || dcc.Contains("__forecolor__Group__" + Group) || dcc.Contains("__forecolor__all");
            varFont = dcc.Contains("__font__" + Field) || dcc.Contains("__font__all");
            // Font and format flags check only the field and all forms. A group-level format
            // column alone leaves varFormat false and is never read.
            varFormat = dcc.Contains("__format__" + Field) || dcc.Contains("__format__all");
            varReadOnly = dcc.Contains("__readonly__" + Field) || dcc.Contains("__readOnly__Group__" + Group) || dcc.Contains("__readonly__all");
            varRequired = dcc.Contains("__required__" + Field) || dcc.Contains("__required__all");
            varHidden = dcc.Contains("__hidden__" + Field) || dcc.Contains("__hidden__Group__" + Group) || dcc.Contains("__hidden__all");
            varHidden3D = dcc.Contains("__hidden3d__" + Field) || dcc.Contains("__hidden3d__all");
            varAlwaysActive = dcc.Contains("__alwaysactive__" + Field) || dcc.Contains("__alwaysactive__all");
            varSecure = dcc.Contains("__secure__" + Field) || dcc.Contains("__secure__all");
            hasFieldInactif = dcc.Contains("INACTIF");
            hasFieldSolde = dcc.Contains("SOLDE");
            hasFieldSolde2 = dcc.Contains("__SOLDE");
        }

        /// <summary>
        /// Precedence, in order: with no row, the static colour; then a row override; then, when no
        /// static colour is set, read-only shading for a read-only column or for a row whose SOLDE
        /// or __SOLDE is true. ColorVariation itself falls back to the static colour, so cb is null
        /// only when neither an override value nor a static colour exists. The read-only test uses
        /// the static flag, not ReadOnly(dr).
        /// </summary>
        public HexBinaryValue BackColor(DataRow dr)
        {
            if (dr == null) return backColor;
            HexBinaryValue cb = null;
            if (varBackColor) cb = ColorVariation(dr, "backcolor");
            if (cb == null && readOnly && backColor == null) return General.BackColorReadOnly;
            if (cb == null)
            {
                // Concatenating with "" turns DBNull into an empty string and a boolean true into
                // "True", which the case-insensitive comparison accepts.
                if (hasFieldSolde && ("" + dr["SOLDE"]).Equals("true", System.StringComparison.CurrentCultureIgnoreCase) && backColor == null) return General.BackColorReadOnly;
                if (hasFieldSolde2 && ("" + dr["__SOLDE"]).Equals("true", System.StringComparison.CurrentCultureIgnoreCase) && backColor == null) return General.BackColorReadOnly;
            }
            return cb ?? backColor;
        }

        /// <summary>
        /// When no override columns exist, an INACTIF value of true returns the inactive colour
        /// even if a static forecolor attribute is set.
        /// </summary>
        public HexBinaryValue ForeColor(DataRow dr)
        {
            if (dr == null) return foreColor;
            HexBinaryValue cb = null;
            if (varForeColor) cb = ColorVariation(dr, "forecolor");
            if (cb == null && hasFieldInactif && ("" + dr["INACTIF"]).Equals("true", System.StringComparison.CurrentCultureIgnoreCase))
                return General.ForeColorInactif;
            return cb ?? foreColor;
        }

        /// <summary>
        /// Checks the field form and then the all form, skipping empty values. Unlike the colour
        /// lookups, it has no group level.
        /// </summary>
        public PolyFont Font(DataRow dr)
        {
            if (dr != null && varFont)
            {
                string field = "__font__" + Field;
                if (dr.Table.Columns.Contains(field) && "" + dr[field] != "") 
                { 
                    return GetPolyFont("" + dr[field]);
                }
                field = "__font__all";
                if (dr.Table.Columns.Contains(field) && "" + dr[field] != "") 
                { 
                    return GetPolyFont("" + dr[field]);
                }
            }
            return font;
        }

        /// <summary>
        /// Expects "name;size;style", with commas also accepted as separators. Padding with ";;;"
        /// guarantees at least three parts. For example, "Verdana,9,bold" splits into Verdana, 9
        /// and bold, giving a 9-point bold font. "Verdana;9" leaves the style empty and returns the
        /// column's base font. The size goes through double.Parse in the current culture, so an
        /// unparsable size throws.
        /// </summary>
        private PolyFont GetPolyFont(string fontBase)
        {
            string[] font = (fontBase.Replace(",", ";") + ";;;").Split(';');
            if (font[0] != "" && font[1] != "" && font[2] != "")
            {
                return new PolyFont(font[0], double.Parse(font[1]), font[2] == "bold", font[2] == "italic", font[2] == "underline");
            }
            else return this.font;
        }

        public string Format(DataRow dr) => varFormat ? StringVariation(dr, "format") : format;

        /// <summary>
        /// When its flag is set, each of these accessors reads the first existing override column
        /// even if the value is empty. The colour and string lookups, by contrast, skip empty
        /// values.
        /// </summary>
        public bool ReadOnly(DataRow dr) => varReadOnly ? BoolVariation(dr, "readonly") : readOnly;

        public bool Required(DataRow dr) => varRequired ? BoolVariation(dr, "required") : required;

        public bool Hidden(DataRow dr) => varHidden ? BoolVariation(dr, "hidden") : hidden;

        public bool Secure(DataRow dr) => varSecure ? BoolVariation(dr, "secure") : secure;

        public bool AlwaysActive(DataRow dr) => varAlwaysActive ? BoolVariation(dr, "alwaysactive") : alwaysActive;

        public bool Hidden3D(DataRow dr) => varHidden3D ? BoolVariation(dr, "hidden3d") : hidden3D;

        /// <summary>
        /// Retourne de couleur au format HTML rrggbb de la variation si la colonne existe (__backcolor__<nomColonne> ou _forecolor__<nomColonne>) 
        /// </summary>
        /// <param name="dr">Ligne de données dans laquelle la colonne associée aux variations est recherchée</param>
        /// <returns></returns>
        private HexBinaryValue ColorVariation(DataRow dr, string type)
        {
            // The lookup order is field, then group, then all. The first non-empty value is parsed
            // as a colour.
            if (dr != null)
            {
                // Recherche sur __<type>__<nom du champ>
                string vColumn = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(vColumn) && "" + dr[vColumn] != "")
                    return General.GetHexBinaryRgbColor("" + dr[vColumn], null);
                // Recherche sur __<type>__group__<nom du groupe>
                vColumn = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(vColumn) && "" + dr[vColumn] != "")
                    return General.GetHexBinaryRgbColor("" + dr[vColumn], null);
                // Recherche sur __<type>__all
                vColumn = "__" + type + "__all";
                if (dr.Table.Columns.Contains(vColumn) && "" + dr[vColumn] != "")
                    return General.GetHexBinaryRgbColor("" + dr[vColumn], null);
            }
            // With no row or no value, this returns the same static colour that BackColor or
            // ForeColor would use.
            return type == "backcolor" ? backColor : foreColor;
        }

        private string StringVariation(DataRow dr, string type)
        {
            string vColumn;
            if (dr != null)
            {
                // Recherche sur __<type>__<nom du champ>
                vColumn = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(vColumn) && $"{dr[vColumn]}" != "") return $"{dr[vColumn]}";
                // Recherche sur __<type>__group__<nom du groupe>
                vColumn = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(vColumn) && $"{dr[vColumn]}" != "") return $"{dr[vColumn]}";
                // Recherche sur __<type>__all
                vColumn = "__" + type + "__all";
                if (dr.Table.Columns.Contains(vColumn) && $"{dr[vColumn]}" != "") return $"{dr[vColumn]}";
            }
            // Only the format type has a static fallback. Any other type yields null.
            return type switch
            {
                "format" => format,
                _ => null,
            };
        }

        /// <summary>
        /// The first existing column decides, whatever its value. A field-level column holding
        /// false hides a group or all column holding true.
        /// </summary>
        private bool BoolVariation(DataRow dr, string type)
        {
            string vColumn;
            if (dr != null)
            {
                // Recherche sur __<type>__<nom du champ>
                vColumn = "__" + type + "__" + Field;
                if (dr.Table.Columns.Contains(vColumn)) return General.IsTrue($"{dr[vColumn]}");
                // Recherche sur __<type>__group__<nom du groupe>
                vColumn = "__" + type + "__group__" + Group;
                if (dr.Table.Columns.Contains(vColumn)) return General.IsTrue($"{dr[vColumn]}");
                // Recherche sur __<type>__all
                vColumn = "__" + type + "__all";
                if (dr.Table.Columns.Contains(vColumn)) return General.IsTrue($"{dr[vColumn]}");
            }
            // An unknown type name yields false.
            return type switch
            {
                "readonly" => readOnly,
                "secure" => secure,
                "alwaysactive" => alwaysActive,
                "required" => required,
                "hidden" => hidden,
                "hidden3d" => hidden3D,
                _ => false,
            };
        }
    }

    public class PolyFont(string name, double size, bool bold, bool italic, bool underline)
    {
        public string Name = name;       // Vide => Taille par défaut
        public double Size = size;         // 0 => Taille par défaut
        public bool Bold = bold;
        public bool Italic = italic;
        public bool Underline = underline;

        /// <summary>
        /// True only for exactly "Arial" at size 11 with no styles. The name comparison is
        /// case-sensitive, so "arial" is not treated as the default.
        /// </summary>
        public bool IsDefaultFont { get => Name == "Arial" && Size == 11 && !Bold && !Italic && !Underline; }
    }
}
