/*
 * Static helpers that move data between DataTables, DOM and LINQ XML, strings and files, and give
 * access to an XML document embedded in the assembly. The embedded document is loaded into the
 * shared General.XElements on the first lookup and then searched by child element name. DataTables
 * serialize either with an inline schema or in DiffGram form, depending on a flag, and can be
 * written to a file that is optionally opened afterwards. The invoice export fetches XML from a
 * database function through General.Pold and saves it as factur-x.xml.
 */
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using static PridaRen.PdfUtilities;
using DocumentFormat.OpenXml.Spreadsheet;

namespace PridaRen
{
    public static class XmlUtilities
    {

        public static void LoadXElements()
        {
            // The resource name is the assembly's namespace plus the file name. A missing resource
            // throws rather than leaving General.XElements null.
            System.IO.Stream xmlStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PridaRen.XmlElement.xml")
                ?? throw new System.InvalidOperationException("La ressource intégrée 'XmlElement.xml' est introuvable.");
            General.XElements = XDocument.Load(xmlStream);
        }

        /// <summary>
        /// Retourne un XmlElement à partir de la datatable
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="withSchema"></param>
        /// <returns></returns>
        public static XmlElement GetDatatableToXml(DataTable dt, bool withSchema)
        {
            System.IO.StringWriter swriter = new System.IO.StringWriter();
            // WriteSchema embeds the table's XSD so a reader can rebuild the columns; otherwise
            // DiffGram records current and original row values.
            dt.WriteXml(swriter, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.DiffGram);
            return GetXmlElementFromString(swriter.ToString());
        }

        public static void FillDataTableWithXml(XmlElement xml, DataTable dt)
        {
            if (xml == null) return;
            System.IO.StringReader stringReader = new System.IO.StringReader(xml.OuterXml);
            dt.ReadXml(stringReader);
        }

        /// <summary>
        /// retourne un Xelment à partir du nom de l'élément du fichier xml
        /// </summary>
        /// <param name="elementName"></param>
        /// <returns></returns>
        public static XElement? GetXElement(string elementName)
        {
            if (General.XElements == null) LoadXElements();
            // Only direct children of the root are searched, and the first one whose local name
            // matches wins, so namespaces are ignored. Null is returned when none matches.
            return General.XElements?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == elementName);
        }

        /// <summary>
        /// retourne le xElemnt de la string xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XElement GetXElementFromString(string xml)
        {
            // Charger la chaîne XML dans un objet XElement
            return XElement.Parse(xml);
        }

        /// <summary>
        /// Retourne une string formatée xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string GetXmlFormatToString(XmlDocument xml)
        {
            // The document is written with indentation to a file in the working directory and then
            // read back. A file of the same name is deleted first, and deleted again at the end.
            string filename = "xmlpath.xml";
            if (System.IO.File.Exists(filename)) System.IO.File.Delete(filename);

            XmlTextWriter xmltw = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
            xmltw.Formatting = System.Xml.Formatting.Indented;
            xml.Save(xmltw);
            xmltw.Close();
            string txt = System.IO.File.ReadAllText(filename);
            var tx = txt;
            // XmlTextWriter writes an XML declaration first. Everything up to and including "?>"
            // is cut off, and leading line breaks are removed.
            int idx = txt.IndexOf("?>") + 2; //supprime l'entête <?xml version="1.0" encoding="UTF-8" ?>
            txt = tx.Substring(idx, tx.Length - idx).TrimStart('\r', '\n');
            System.IO.File.Delete(filename);
            return txt;
        }

        /// <summary>
        /// Same steps as GetXmlFormatToString, but with Formatting.None, so the output gets no
        /// added indentation or line breaks.
        /// </summary>
        public static string GetXmlUnFormatToString(XmlDocument xml)
        {
            string filename = "xmlpath.xml";
            if (System.IO.File.Exists(filename)) System.IO.File.Delete(filename);

            XmlTextWriter xmltw = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
            xmltw.Formatting = System.Xml.Formatting.None;
            xml.Save(xmltw);
            xmltw.Close();
            string txt = System.IO.File.ReadAllText(filename);
            var tx = txt;
            int idx = txt.IndexOf("?>") + 2; //supprime l'entête <?xml version="1.0" encoding="UTF-8" ?>
            txt = tx.Substring(idx, tx.Length - idx).TrimStart('\r', '\n');
            System.IO.File.Delete(filename);
            return txt;
        }

        /// <summary>
        /// convert xml string to xmlelement
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static XmlElement? GetXmlElementFromString(string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            return xmlDoc.DocumentElement;
        }

        public static bool SaveDataTableToXml(string sql, string fileName, bool withSchema, bool openFile, string dataSetName, string dataTableName)
        {
            DataTable? dt = General.Pold.GetDataQuery(sql);
            if (dt == null) return false;
            return SaveDataTableToXml(dt, fileName, withSchema, openFile, dataSetName, dataTableName);
        }

        public static bool SaveDataTableToXml(DataTable dt, string fileName, bool withSchema, bool openFile, string dataSetName, string dataTableName)
        {
            // Empty names fall back to "data" and "root", which become the element names for rows
            // and for the document root.
            dt.TableName = string.IsNullOrEmpty(dataTableName) ? "data" : dataTableName;
            var dataSet = new DataSet(string.IsNullOrEmpty(dataSetName) ? "root" : dataSetName);
            // The table is attached to a DataSet so the file gets a named root. Clearing Tables
            // afterwards detaches dt, since a DataTable can belong to only one DataSet.
            dataSet.Tables.Add(dt);

            string? path = System.IO.Path.GetDirectoryName(fileName);
            // Missing parent folders are created. A bare file name has no directory and skips this
            // step.
            if (!string.IsNullOrEmpty(path) && !System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
            dataSet.WriteXml(fileName, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.DiffGram);
            dataSet.Tables.Clear();

            if (openFile) General.FollowHyperlink(fileName);
            return true;
        }

        public static string GetValidXml(string xml)
        {
            // Reverses GetEscapeXml. &amp; is replaced last, so text such as "&amp;lt;" becomes
            // "&lt;" rather than "<".
            return xml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        public static string GetEscapeXml(string xml)
        {
            // & is escaped first so the ampersands introduced by the other entities are not
            // escaped a second time.
            return xml.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        public static string GetXml_FactureX(Guid id, string path)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                string? xml = General.Pold.GetDataScalar($"SELECT dbo.Facture_X('{id}')")?.ToString();
                if (xml == null) return "";
                // Ampersands are escaped before parsing so that a raw & in field values does not
                // stop LoadXml. A null or empty result returns an empty string.
                xml = xml.Replace("&", "&amp;");
                if (xml == "") return "";
                xmlDocument.LoadXml(xml);
                // Without a folder, the file is saved under a relative Temp directory. Any
                // exception from the query, parsing or saving returns an empty string instead of a
                // path.
                if (string.IsNullOrEmpty(path)) path = "Temp";
                path = Path.Combine(path, "factur-x.xml");
                xmlDocument.Save(path);
                return path;
            }
            catch
            {
                return "";
            }
        }
    }
}
