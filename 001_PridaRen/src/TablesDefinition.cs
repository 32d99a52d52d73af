using System;
using System.Data;

namespace PridaRen
{
    /// <summary>
    /// Empty tables for the action parameters. The column order is the positional order of
    /// General.LoadDatatableWithStringValue.
    /// </summary>
    public static class TablesDefinition
    {
        static DataTable Build(string name, params (string Name, Type Type)[] columns)
        {
            DataTable dt = new(name);
            foreach (var (n, t) in columns) dt.Columns.Add(n, t);
            return dt;
        }

        /// <summary>The action list; the name must be "actionlist" for ReadXml.</summary>
        public static DataTable GetActionListDt() => Build("actionlist",
            ("ID", typeof(string)), ("ACTION", typeof(string)), ("CONDITION", typeof(string)),
            ("PARAMETERS", typeof(string)), ("INACTIF", typeof(bool)));

        /// <summary>The parameters of a query action (one row).</summary>
        public static DataTable GetQueryParams() => Build("queryparams",
            ("SQL", typeof(string)), ("TYPE", typeof(string)), ("FILENAME", typeof(string)),
            ("FILE_SEPARATOR", typeof(string)), ("FILE_ENCODING", typeof(string)),
            ("MAIL_AD", typeof(string)), ("MAIL_CC", typeof(string)), ("MAIL_CCI", typeof(string)),
            ("MAIL_SUBJECT", typeof(string)), ("MAIL_BODY", typeof(string)),
            ("FILE_ROOTXML", typeof(string)), ("FILE_CHILDXML", typeof(string)),
            ("MAIL_DISPATCH", typeof(bool)), ("FILE_APPEND", typeof(bool)), ("FILE_HEADER", typeof(bool)),
            ("FILE_WITHSCHEMA", typeof(bool)), ("MAIL_DIRECTSEND", typeof(bool)));

        /// <summary>The general settings of an Excel merge (one row).</summary>
        public static DataTable GetXlsFusionParams() => Build("xlsfusionparams",
            ("FILENAME", typeof(string)), ("DESTINATION", typeof(string)),
            ("MAIL_AD", typeof(string)), ("MAIL_CC", typeof(string)), ("MAIL_CCI", typeof(string)),
            ("MAIL_SUBJECT", typeof(string)), ("MAIL_BODY", typeof(string)),
            ("MAIL_DIRECTSEND", typeof(string)), ("NOT_OPEN", typeof(string)));

        /// <summary>The sheet links of an Excel merge (n rows).</summary>
        public static DataTable GetXlsFusionLinks() => Build("xlsfusionlinks",
            ("SHEET", typeof(string)), ("CELL", typeof(string)), ("QUERY", typeof(string)), ("PIVOT", typeof(bool)));

        /// <summary>
        /// The parameters of a PolyReport action (one row). Position 1 is the filter and position
        /// 2 the dispatch query; the other columns are read by name.
        /// </summary>
        public static DataTable GetPolyReportParams() => Build("polyreportparams",
            ("ID", typeof(string)), ("FILTER", typeof(string)), ("DISPATCH", typeof(string)),
            ("TYPE", typeof(string)), ("PDFNAME", typeof(string)), ("PARAMETRE", typeof(string)),
            ("EMAIL", typeof(string)), ("SUBJECT", typeof(string)), ("BODY", typeof(string)),
            ("CC", typeof(string)), ("CCI", typeof(string)), ("MAILFROM", typeof(string)),
            ("COPY_PDF", typeof(string)), ("ATTACH", typeof(string)), ("FUSION", typeof(string)),
            ("IMP", typeof(string)), ("ACCUSE_RECEPTION_MAIL", typeof(string)), ("ACCUSE_LECTURE_MAIL", typeof(string)),
            ("IMPORTANCE_MAIL", typeof(string)), ("DIRECTSEND", typeof(string)));
    }
}
