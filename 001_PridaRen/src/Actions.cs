/*
 * Runs a configured list of actions read from an XML element and performs each by its ACTION name:
 * query export, PDF report generation, spreadsheet fill or word-processor mail merge. Each action
 * row carries its settings as one delimited string in PARAMETERS. That string is loaded into a
 * typed table from TablesDefinition using "¦" and "¶" as separators, and "¥" splits it into
 * sub-blocks. The shared PolyData compiles expressions, runs SQL and is handed to report objects,
 * while ReplaceAcc substitutes values from the caller's data rows before compilation. Output goes
 * to files, a printer, FTP or mail through SmtpImapConnect, and Image separately writes stored
 * image bytes to disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using SkiaSharp;
using PridaRen.Export;
using PridaRen.PolyReport;
using PridaRen.Mails;

namespace PridaRen
{
    /// <summary>
    /// Holds the PolyData used by the instance methods. The static XlsFusion and Publipostage take
    /// a PolyData argument instead, so they can run without an Actions instance.
    /// </summary>
    public class Actions(PolyData pold)
    {
        private readonly PolyData Pold = pold;

        /// <summary>
        /// Runs the rows of the action list in table order. A row is skipped when INACTIF is true.
        /// Its CONDITION is compiled, and a non-empty result that is not true skips the row, or
        /// ends the whole loop when IsQuit recognises it. An empty condition result counts as a
        /// pass. ACTION names that match no case are ignored. An exception thrown by any action
        /// ends the remaining rows and is shown as an error.
        /// </summary>
        public void Action(SmtpImapConnect siC, XmlElement elt, List<DataRow> ReplaceDatas)
        {
            try
            {
                DataTable dt = TablesDefinition.GetActionListDt();
                XmlElement? xelt = elt.SelectSingleNode("actionlist") as XmlElement;
                // Without an actionlist child the table stays empty and the loop runs nothing.
                if (xelt != null) XmlUtilities.FillDataTableWithXml(xelt, dt);
                string evalValide;
                foreach (DataRow dr in dt.Rows)
                {
                    // Isnull with a default of false makes a null INACTIF count as active.
                    if ((bool)General.Isnull(dr["INACTIF"], false)) continue;
                    evalValide = Pold.CompileFunction(dr["CONDITION"].ToString() ?? "", false).ToString() ?? "";
                    if (evalValide != "" && !General.IsTrue(evalValide))
                    {
                        if (General.IsQuit(evalValide)) break;
                        continue;
                    }
                    // Names are compared in lower case, so case does not matter, but the accented
                    // spelling must match exactly.
                    switch ($"{dr["ACTION"]}".ToLower())
                    {
                        case "requête":
                            // Query reads its own parameters from the row, so only the connection
                            // and row are passed on.
                            Query(siC, dr);
                            break;
                        case "polyreport":
                        {
                            // As for a query, PARAMETERS holds the report parameter row: it is
                            // loaded into its own table and only a single row is accepted.
                            DataTable dtReport = TablesDefinition.GetPolyReportParams();
                            General.LoadDatatableWithStringValue(dtReport, $"{dr["PARAMETERS"]}", "¦", "¶");
                            if (dtReport.Rows.Count == 1) PolyReport(siC, dtReport.Rows[0], ReplaceDatas);
                            break;
                        }
                        case "fusion excel":
                            // XlsFusion and Publipostage are static and receive the shared
                            // PolyData and the caller's rows explicitly.
                            XlsFusion(siC, Pold, dr, ReplaceDatas);
                            break;
                        case "publipostage":
                            Publipostage(Pold, dr, ReplaceDatas);
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                General.MessageView(exc.Message, "Action", -1, General.TypeMessage.Error);
            }
        }

        /// <summary>
        /// Runs the SQL of a single query-parameter row and sends the result where TYPE asks: by
        /// mail, to a text file or to an XML file. The method ends quietly if PARAMETERS is empty,
        /// if it yields a row count other than one, or if GetDataQuery returns null.
        /// </summary>
        private void Query(SmtpImapConnect siC, DataRow dr)
        {
            try
            {
                if ($"{dr["PARAMETERS"]}" == "") return;
                DataTable dtQuery = TablesDefinition.GetQueryParams();
                General.LoadDatatableWithStringValue(dtQuery, dr["PARAMETERS"].ToString() ?? "", "¦", "¶");
                if (dtQuery.Rows.Count != 1) return;
                DataRow drQuery = dtQuery.Rows[0];
                string sql = drQuery["SQL"].ToString() ?? "";
                string typeAction = (drQuery["TYPE"].ToString() ?? "").ToLower();
                // FILENAME is an expression. When it compiles to an empty string, the fixed
                // default name on the next line is used.
                string filename = Pold.CompileFunction(drQuery["FILENAME"].ToString(), false).ToString() ?? "";
                if (filename == "") filename = @"\Requête Séquoia.csv";
                DataTable? dt = Pold.GetDataQuery(sql, "", false, false, true, null, 30000, false, false);
                if (dt == null) return;
                switch (typeAction)
                {
                    case "envoyer par mail":
                        // Without MAIL_DISPATCH, the whole result is saved to one file and sent as
                        // one mail to the addresses of the parameter row. With it, every result
                        // row becomes its own mail.
                        if (!(bool)General.Isnull(drQuery["MAIL_DISPATCH"], false))
                        {
                            // The separator falls back to an empty string here, unlike the ";"
                            // used by the text-file branch.
                            General.SaveDataTableToFile(dt, filename, (bool)General.Isnull(drQuery["FILE_APPEND"], false),
                                (bool)General.Isnull(drQuery["FILE_HEADER"], false), drQuery["FILE_SEPARATOR"].ToString() ?? "", false, drQuery["FILE_ENCODING"].ToString());
                            QuerySendMail(siC, drQuery, [filename]);
                        }
                        else
                        {
                            // Dispatch mode reads mail fields by position. A query returning
                            // address, CC, BCC, subject and body in its first five columns has
                            // them renamed to the MAIL_* names that QuerySendMail reads. Any extra
                            // columns keep their own names.
                            if (dt.Columns.Count < 5)
                            {
                                General.MessageView("Le paramétrage de votre requête doit comporter au moins 5 Colonnes", "Action_ActionQuery", -1, General.TypeMessage.Error);
                                return;
                            }
                            dt.Columns[0].ColumnName = "MAIL_AD";
                            dt.Columns[1].ColumnName = "MAIL_CC";
                            dt.Columns[2].ColumnName = "MAIL_CCI";
                            dt.Columns[3].ColumnName = "MAIL_SUBJECT";
                            dt.Columns[4].ColumnName = "MAIL_BODY";
                            // The query-level direct-send flag is copied onto every result row
                            // before that row is mailed with no attachment.
                            dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
                            foreach (DataRow drM in dt.Rows)
                            {
                                drM["MAIL_DIRECTSEND"] = drQuery["MAIL_DIRECTSEND"];
                                QuerySendMail(siC, drM, []);
                            }
                        }

                        break;
                    case "fichier texte":
                        // A null separator falls back to ";" here.
                        General.SaveDataTableToFile(dt, filename, (bool)General.Isnull(drQuery["FILE_APPEND"], false),
                                (bool)General.Isnull(drQuery["FILE_HEADER"], false), drQuery["FILE_SEPARATOR"].ToString() ?? ";", false, drQuery["FILE_ENCODING"].ToString() ?? "");
                        // The file is mailed only when at least one recipient field is filled in;
                        // otherwise it is just written.
                        if ($"{drQuery["MAIL_AD"]}" != "" || $"{drQuery["MAIL_CC"]}" != "" || $"{drQuery["MAIL_CCI"]}" != "")
                            QuerySendMail(siC, drQuery, [filename]);
                        break;
                    case "fichier xml":
                        // The XML branch writes the file and sends no mail.
                        XmlUtilities.SaveDataTableToXml(dt, filename, (bool)General.Isnull(drQuery["FILE_WITHSCHEMA"], false), false, drQuery["FILE_ROOTXML"].ToString() ?? "", drQuery["FILE_CHILDXML"].ToString() ?? "");
                        break;
                }
            }
            catch (Exception exc)
            {
                General.MessageView(exc.Message ?? "", "ActionQuery", -1, General.TypeMessage.Error);
            }
        }
        
        /// <summary>
        /// Builds one or several PDF reports from a report parameter row. When column 2 holds a
        /// dispatch query, each result row produces one report. Its column 0 is put into the filter
        /// from column 1, its column 1 gives the recipient or file name, and later columns override
        /// the mail fields. Without a dispatch query, every field is substituted and compiled once
        /// and a single report is made. In dispatch mode, the LoadPolyReport results are joined
        /// with carriage returns.
        /// </summary>
        public string PolyReport(SmtpImapConnect siC, DataRow drParam, List<DataRow> RDatas)
        {
            string result = "";
            // The filter template is read once so that each row replaces {dispatch} in the
            // unchanged template and not in the filter written by the previous row.
            string filterDef = $"{drParam[1]}";
            if ($"{drParam[2]}" != "")
            {
                bool vReplaceAccelerator = false;
                DataTable? dt = Pold.GetDataQuery(General.ReplaceAcc(RDatas, $"{drParam[2]}", ref vReplaceAccelerator), "", false, false, false, null, 30000, false, false);

                if (dt == null) return "";
                // For export types, column 1 of the dispatch row is a file name. For the other
                // types, it is the recipient address.
                bool typeExport = $"{drParam["TYPE"]}".StartsWith("export", StringComparison.InvariantCultureIgnoreCase);
                int p = dt.Columns.Count;
                int r = 0;
                int s = dt.Rows.Count;
                foreach (DataRow drc in dt.Rows)
                {
                    if (typeExport) drParam["PDFNAME"] = GetFileNamePolyReport($"{drc[1]}");
                    else
                    {
                        drParam["EMAIL"] = drc[1];
                        // A dispatch query with at least nine columns may give the PDF name in
                        // column 8. An empty value there falls back to the current PDFNAME.
                        if (drc.Table.Columns.Count >= 9)
                            drParam["PDFNAME"] = $"{drc[8]}" == "" ? GetFileNamePolyReport($"{drParam["PDFNAME"]}") : GetFileNamePolyReport($"{drc[8]}");
                        else
                        {
                            bool replaceAccActionPolyReportExport = false;
                            drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["PDFNAME"]}", ref replaceAccActionPolyReportExport), false).ToString() ?? "");
                        }
                    }
                    General.StopMessage = false;
                    // With three dispatch rows, this shows 1/3, 2/3 and 3/3 as the loop advances.
                    General.MessageView($"Création document {r + 1}/{s}", "ActionPolyReport", -1, General.TypeMessage.Normal);
                    General.StopMessage = true;
                    // Column count p gates each override, and p > k means column k exists. With
                    // seven columns (0 to 6), subject, body, CC and CCI are taken. Column 4 is not
                    // read here.
                    if (p > 2) drParam["SUBJECT"] = drc[2];
                    if (p > 3) drParam["BODY"] = drc[3];
                    if (p > 5) drParam["CC"] = drc[5];
                    if (p > 6) drParam["CCI"] = drc[6];
                    if (p > 7) drParam["MAILFROM"] = drc[7];
                    // COPY_PDF comes from column 8, the same column that can supply the PDF name
                    // above.
                    if (p > 8) drParam["COPY_PDF"] = drc[8];
                    if (p > 9) drParam["ATTACH"] = drc[9];
                    if (p > 10) drParam["FUSION"] = drc[10];
                    // Single quotes in the dispatch value are doubled because the filter is SQL
                    // text; l'eau becomes l''eau. The placeholder is matched without regard to
                    // case.
                    drParam["FILTER"] = filterDef.Replace("{dispatch}", $"{drc[0]}".Replace("'", "''"),
                        StringComparison.InvariantCultureIgnoreCase);
                    // This random name skips GetFileNamePolyReport, so it gets no .pdf suffix
                    // here.
                    if ($"{drParam["PDFNAME"]}" == "") drParam["PDFNAME"] = $"temp\\{Guid.NewGuid()}";
                    result += LoadPolyReport(siC, drParam) + "\r";
                    r++;
                }
                General.MessageView("Traitement Terminé", "", 0, General.TypeMessage.Normal);
            }
            else
            {
                // One ref flag is shared by all the ReplaceAcc calls below. EMAIL, CC, CCI and
                // MAILFROM pass an extra false to ReplaceAcc, unlike the other fields.
                bool replaceAccActionPolyReportExport = false;
                drParam["FILTER"] =
                    Pold.CompileFunction(General.ReplaceAcc(RDatas, filterDef, ref replaceAccActionPolyReportExport), false);
                drParam["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["PDFNAME"]}", ref replaceAccActionPolyReportExport), false).ToString() ?? "");
                drParam["EMAIL"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["EMAIL"]}", ref replaceAccActionPolyReportExport, false), false);
                drParam["SUBJECT"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["SUBJECT"]}", ref replaceAccActionPolyReportExport), false);
                drParam["BODY"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["BODY"]}", ref replaceAccActionPolyReportExport), false);
                drParam["CC"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["CC"]}", ref replaceAccActionPolyReportExport, false), false);
                drParam["CCI"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["CCI"]}", ref replaceAccActionPolyReportExport, false), false);
                drParam["MAILFROM"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["MAILFROM"]}", ref replaceAccActionPolyReportExport, false), false);
                drParam["COPY_PDF"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["COPY_PDF"]}", ref replaceAccActionPolyReportExport), false);
                drParam["ATTACH"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["ATTACH"]}", ref replaceAccActionPolyReportExport), false);
                drParam["FUSION"] = Pold.CompileFunction(General.ReplaceAcc(RDatas, $"{drParam["FUSION"]}", ref replaceAccActionPolyReportExport), false);
                // In single mode the result of the one report is returned directly.
                return LoadPolyReport(siC, drParam);
            }
            return result;
        }
        
        /// <summary>
        /// Copies a spreadsheet template and fills it with query results. PARAMETERS must hold
        /// exactly two ¥-separated blocks: one settings row, and link rows giving SHEET, CELL,
        /// QUERY and PIVOT. After the copy, each link query is run and written at its cell, and the
        /// file is then mailed or opened. Returns an empty string on success or on an early stop,
        /// and "ERR:" plus the message when the copy fails.
        /// </summary>
        public static string XlsFusion(SmtpImapConnect siC, PolyData pold, DataRow dr, List<DataRow>? rDatas, bool doEventMail = false)
        {
            DataTable dtParam = TablesDefinition.GetXlsFusionParams();
            DataTable dtLink = TablesDefinition.GetXlsFusionLinks();
            string[] xlsFusion = $"{dr["PARAMETERS"]}".Split("¥");
            if (xlsFusion.Length != 2)
            {
                General.MessageView("L'action est mal paramétrée", "ActionXlsFusion", -1, General.TypeMessage.Error);
                return "";
            }

            General.LoadDatatableWithStringValue(dtParam, xlsFusion[0], "¦", "¶");
            General.LoadDatatableWithStringValue(dtLink, xlsFusion[1], "¦", "¶");
            // Missing settings or links end the action without a message.
            if (dtParam.Rows.Count <= 0 || dtLink.Rows.Count <= 0) return "";
            DataRow drParam = dtParam.Rows[0];
            if ($"{drParam["FILENAME"]}" == "") return "";
            DateTime dtAction = DateTime.Now;
            // These expressions are compiled with the caller's rows, so they can refer to the
            // current record.
            string fileSoource = $"{pold.CompileFunction(rDatas, $"{drParam["FILENAME"]}", false)}";
            string fileDest = $"{pold.CompileFunction(rDatas, $"{drParam["DESTINATION"]}", false)}";
            string mailTo = $"{pold.CompileFunction(rDatas, $"{drParam["MAIL_AD"]}", false)}";
            string cc = $"{pold.CompileFunction(rDatas, $"{drParam["MAIL_CC"]}", false)}";
            string cci = $"{pold.CompileFunction(rDatas, $"{drParam["MAIL_CCI"]}", false)}";
            General.MessageView("Préparation du transfert vers votre feuille de calcul", "ActionXlsFusion", 0, General.TypeMessage.Normal);
            if (fileDest == "")
            {
                // With no destination, the copy goes to the Temp folder, named "Fusion " plus a
                // ddMMyy HHmmss timestamp, keeping the source extension; a .xlsx source gives a
                // .xlsx copy.
                fileDest = Path.GetFullPath($"Temp\\Fusion {dtAction:ddMMyy HHmmss}" + fileSoource[fileSoource.LastIndexOf('.')..]);
            }
            else
            {
                fileDest = General.ReplaceAcc(rDatas, fileDest, false);
                // A bare file name is made absolute so the directory split below finds a
                // separator.
                if (!fileDest.Contains(Path.DirectorySeparatorChar)) fileDest = Path.GetFullPath(fileDest);
                string directory = fileDest[..fileDest.LastIndexOf(Path.DirectorySeparatorChar)];
                fileDest = fileDest[(fileDest.LastIndexOf(Path.DirectorySeparatorChar) + 1)..];

                // Only the file-name part is cleaned: reserved characters become spaces, and the
                // directory is kept as it is.
                fileDest = fileDest.Replace("\\", " ").Replace("/", " ").Replace(":", " ").Replace("*", " ").Replace("?", " ").Replace("\"", " ").Replace("<", " ").Replace(">", " ").Replace("|", " ");
                fileDest = directory + Path.DirectorySeparatorChar + fileDest;

            }
            General.TestDirectory(fileDest[..fileDest.LastIndexOf(Path.DirectorySeparatorChar)]);
            try
            {
                // The copy overwrites an existing destination. An exception here is reported as
                // the file being in use, and the action ends.
                File.Copy(fileSoource, fileDest, true);
            }
            catch (Exception exc)
            {
                General.MessageView("Attention, le Fichier de destination est en cours d'uilisation, vous devez le fermer avant de réessayer\r" + exc.Message, "ActionXlsFusion", -1, General.TypeMessage.Error);
                return "ERR:" + exc.Message;
            }

            string links = "";
            foreach (DataRow drLinks in dtLink.Rows)
            {
                // All queries are joined with ¥ so that ReplaceAcc runs once for them all. They
                // are then split back and stored by index.
                links += $"{drLinks["QUERY"]}¥";
            }

            if (links != "")
            {
                // Drops the trailing ¥ added by the loop.
                links = links[..^1];
                links = General.ReplaceAcc(rDatas, links, false);
                string[] li = links.Split("¥");
                int liCount = dtLink.Rows.Count;
                for (int j = 0; j < li.Length; j++)
                    dtLink.Rows[j]["QUERY"] = li[j];

                for (int j = 0; j < liCount; j++)
                {
                    var drL = dtLink.Rows[j];
                    // A link with no sheet, cell or query is skipped, as is a query that returns
                    // null.
                    if ($"{drL["SHEET"]}" == "" || $"{drL["CELL"]}" == "" || $"{drL["QUERY"]}" == "") continue;
                    General.MessageView($"Traitement de la requête N° {j+1}/{liCount}", "", 0, General.TypeMessage.Normal);
                    DataTable? data = pold.GetDataQuery($"{drL["QUERY"]}", "", false, false, true, null, 30000, false, false);
                    if (data == null) continue;
                    // Appending ":" always yields a second element. "B3" gives ["B3", ""], meaning
                    // no end cell, while "B3:D10" gives "D10" as the end cell.
                    string[] cellRef = $"{drL["CELL"]}:".Split(":");
                    // In pivot mode only the first data row is written, one column per cell from
                    // left to right starting at the given cell.
                    if ($"{drL["PIVOT"]}" == "True")
                    {
                        foreach (DataColumn dtC in data.Columns)
                        {
                            (int row, int col) = XlsExport.GetRowColumnFromCell(cellRef[0]);
                            // Each column is wrapped in a one-column, one-row table so that
                            // InsertData writes a single cell.
                            DataTable dtColument = new(data.TableName);
                            dtColument.Columns.Add(dtC.ColumnName, dtC.DataType);
                            DataRow drNew = dtColument.NewRow();
                            drNew[dtC.ColumnName] = data.Rows[0][dtC.ColumnName];
                            dtColument.Rows.Add(drNew);
                            XlsExport.InsertData(fileDest, dtColument, null, $"{drL["SHEET"]}", cellRef[0], cellRef[0], false, false, false, true);
                            col++;
                            cellRef[0] = XlsExport.GetCellRef(col, row, false);
                        }
                    }
                    else
                        XlsExport.InsertData(fileDest, data, null, $"{drL["SHEET"]}", cellRef[0],
                            cellRef[1] == "" ? null : cellRef[1], false, false, false, true);
                }
            }
            // The file is mailed when any recipient is filled in; otherwise it is opened unless
            // NOT_OPEN is true.
            if (mailTo != "" || cc != "" || cci != "")
            {
                string subject = $"{pold.CompileFunction(rDatas, $"{drParam["MAIL_SUBJECT"]}", false)}";
                string body = $"{pold.CompileFunction(rDatas, $"{drParam["MAIL_BODY"]}", false)}";

                // In event mode the mail is sent through the UI path with the direct-send flag.
                // Otherwise it runs in the background and a failure is shown as an error message.
                if (doEventMail) General.SendMailDoEvent(mailTo, subject, body, [fileDest], cc, cci, false, false, "Normal", General.IsTrue($"{dtParam.Rows[0]["MAIL_DIRECTSEND"]}"));
                else Task.Run(() =>
                {
                    string sent = Mail.SendMail(siC, mailTo, subject, body, [fileDest], cc, cci, false, false, "Normal");
                    if (sent != "OK") General.MessageView(sent, "ActionXlsFusion", -1, General.TypeMessage.Error);
                });
            }
            else
                if (!General.IsTrue($"{dtParam.Rows[0]["NOT_OPEN"]}")) General.FollowHyperlink(fileDest, "");
            return "";
        }

        /// <summary>
        /// Runs a word-processor merge. PARAMETERS is split on ¥ and needs at least five parts.
        /// Part 0 is the template path, part 1 the selection query, part 3 the zone and tag
        /// definition, and part 4 a no-open flag. Part 2 is not read. The merge rows come from the
        /// query, or from the caller's first row when the query is empty. Every path returns an
        /// empty string.
        /// </summary>
        public static string Publipostage(PolyData pold, DataRow dr, List<DataRow> rDatas)
        {
            string[] bms = $"{dr["PARAMETERS"]}".Split("¥");
            if (bms.Length <= 4) return "";
            List<DataRow> drBms = [];
            string filename = $"{pold.CompileFunction(rDatas, bms[0], false)}";
            // The template path is compiled first so that a missing file stops before any query
            // runs.
            if (!File.Exists(filename))
            {
                General.MessageView("L'action pointe sur un fichier " + filename + " qui n'existe pas", "ActionPublipostage", -1, General.TypeMessage.Alert);
                return "";
            }
            string? qSelect = General.ReplaceAcc(rDatas, bms[1], false);
            if (string.IsNullOrEmpty(qSelect))
            {
                if (rDatas == null || rDatas.Count == 0)
                {
                    General.MessageView("L'action de publipostage doit comporter une requête de sélection ou ouverte à partir d'un polymorphe.", "ActionPublipostage", -1, General.TypeMessage.Alert);
                    return "";
                }
                // Only the first caller row is merged in this case.
                drBms.Add(rDatas[0]);
            }
            else
            {
                DataTable? dataSelect = pold.GetDataQuery(qSelect, "", false, false, false, null, 30000, false, false);
                if (dataSelect == null)
                {
                    General.MessageView("Votre requête de publipostage n'est pas correcte\r" + qSelect, "ActionPublipostage", -1, General.TypeMessage.Alert);
                    return "";
                }

                foreach (DataRow drd in dataSelect.Rows)
                {
                    drBms.Add(drd);
                }
            }
            string zoneTagDef = $"{pold.CompileFunction(rDatas, bms[3], false)}";
            // WordExport.Fusion returns either an "ERR:" message or the path of the merged
            // document, which is opened below.
            string result = WordExport.Fusion(filename, zoneTagDef, drBms);
            if (result.StartsWith("ERR:"))
                General.MessageView(result, "ActionPublipostage", -1, General.TypeMessage.Error);
            else if (!General.IsTrue(bms[4])) General.FollowHyperlink(result, "");
            return "";
        }

        /// <summary>
        /// Turns a report name into an absolute .pdf path. The first two characters are kept as
        /// they are, so a drive prefix such as C: survives. Reserved characters in the rest become
        /// "-", while backslashes stay as folder separators. A name with no backslash goes under
        /// .\temp. For example, "Devis A/B" becomes ".\temp\Devis A-B.pdf", then a full path. An
        /// empty name gives temp\Document.pdf.
        /// </summary>
        private static string GetFileNamePolyReport(string filename)
        {
            if (filename == "") return Path.GetFullPath(@".\temp\Document.pdf");
            filename = filename[..2] + filename[2..].Replace("/", "-").Replace("\"", "-").Replace(":", "-").Replace("*", "-").Replace("?", "-").Replace("<", "-").Replace(">", "-").Replace("|", "-");
            if (!filename.Contains('\\')) filename = @".\temp\" + filename;
            if (!filename.ToLower().EndsWith(".pdf")) filename += ".pdf";
            return Path.GetFullPath(filename);
        }
        
        /// <summary>
        /// Generates one PDF with PolyReport, then prints or mails it and copies it when COPY_PDF
        /// is set. FUSION lines are passed split on CRLF. A Load result of "NoData" is returned at
        /// once, so nothing is sent or copied. TYPE values other than imprimer and envoi par mail
        /// only produce the file. Returns the full PDF path, or the mail error.
        /// </summary>
        private string LoadPolyReport(SmtpImapConnect siC, DataRow drp)
        {
            PolyReport.PolyReport pdfPr = new(Pold.ConnectionString, $"{drp["PDFNAME"]}", $"{drp["PARAMETRE"]}") { Pold = Pold };
            string pdfFileName = pdfPr.Load($"{drp["ID"]}", $"{drp["FILTER"]}", $"{drp["FUSION"]}".Split("\r\n"));
            if (pdfFileName == "NoData") return "NoData";
            string sent = "";
            switch ($"{drp["TYPE"]}".ToLower())
            {
                case "imprimer":
                    PDF.PrintPdf(pdfFileName, $"{drp["IMP"]}");
                    break;
                case "envoi par mail":
                    // The attachment list starts with PDFNAME. Each ¥-separated ATTACH path is
                    // made absolute and appended.
                    string[] approvedAttach = [$"{drp["PDFNAME"]}"];
                    if ($"{drp["ATTACH"]}" != "")
                    {
                        string[] attachments = $"{drp["ATTACH"]}".Split("¥");
                        foreach (string attach in attachments)
                        {
                            approvedAttach = [.. approvedAttach, Path.GetFullPath(attach)];
                        }
                    }
                    // When siC.DoEvent is set, the mail goes through General.SendMailDoEvent with
                    // the direct-send flag. Only the other path fills sent, so only that path can
                    // return a mail error.
                    if (siC.DoEvent) General.SendMailDoEvent($"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}", approvedAttach, $"{drp["CC"]}", $"{drp["CCI"]}", General.IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"), General.IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}"), $"{drp["IMPORTANCE_MAIL"]}", General.IsTrue($"{drp["DIRECTSEND"]}"));
                    else sent = Mail.SendMail(siC, $"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}", approvedAttach, $"{drp["CC"]}", $"{drp["CCI"]}", General.IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"), General.IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}"), $"{drp["IMPORTANCE_MAIL"]}"); 
                    break;
            }
            if ($"{drp["COPY_PDF"]}" != "")
            {
                string toCopy = $"{drp["COPY_PDF"]}";

                // An FTP or SFTP target must hold three ";"-separated parts. The first is the
                // address, and the other two are passed on to the upload.
                if (toCopy.StartsWith("ftp://", StringComparison.InvariantCultureIgnoreCase) || toCopy.StartsWith("sftp://", StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] connects = toCopy.Split(';');
                    Http.UploadFileToFtp(connects[0], pdfFileName, connects[1], connects[2]);
                }
                else
                {
                    // A target with no backslash is made absolute. Otherwise only its file-name
                    // part has reserved characters replaced with spaces.
                    if (!toCopy.Contains('\\')) toCopy = Path.GetFullPath(toCopy);
                    else
                    {
                        string tmpDirectory = toCopy[..toCopy.LastIndexOf('\\')];
                        toCopy = toCopy[(toCopy.LastIndexOf('\\') + 1)..];
                        toCopy = toCopy.Replace("\\", " ").Replace("/", " ").Replace(":", " ").Replace("*", " ").Replace("?", " ").Replace("\"", " ").Replace("<", " ").Replace(">", " ").Replace("|", " ");
                        toCopy = tmpDirectory + "\\" + toCopy;

                    }
                    // TestDirectory is called with the target folder before the copy.
                    General.TestDirectory(toCopy[..toCopy.LastIndexOf('\\')]);
                    try
                    {
                        File.Copy(pdfFileName, toCopy, true);
                    }
                    catch (Exception exp)
                    {
                        // A failed copy is reported as a normal message and does not change the
                        // returned path.
                        General.MessageView("Erreur de copie de fichier\r" + exp.Message, "ActionPolyReport", -1, General.TypeMessage.Normal);

                    }
                }
            }
            // A mail that could not be sent gives its error in place of the PDF path.
            return sent.StartsWith("ERR:") ? sent : Path.GetFullPath(pdfFileName);
        }
        
        /// <summary>
        /// Writes images to disk, re-encoded through SkiaSharp. A non-empty pars of the form
        /// "name¶base64" supplies one image; otherwise the rows come from
        /// Image_Traitement_Table_Image. Each usable row is decoded and saved under a free name,
        /// and its database row is then updated or deleted. Returns "Ok", or "ERR:" plus the
        /// message at the first exception, which also stops the remaining rows.
        /// </summary>
        public string Image(string pars)
        {
            DataTable? dt;
            if (pars != "")
            {
                dt = new DataTable();
                dt.Columns.Add("NOM_FICHIER");
                dt.Columns.Add("IMAGE", typeof(byte[]));
                // Part 0 of pars is the target file name and part 1 the base64 image data.
                byte[] image = Convert.FromBase64String(pars.Split("¶")[1]);
                dt.Rows.Add(new object[] { pars.Split("¶")[0], image});
            }
            else
                dt = Pold.GetDataQuery("SELECT * FROM Image_Traitement_Table_Image", "", false, false, true, null, 30000, false, false);
            if (dt == null) return "";
            foreach (DataRow dr in dt.Rows)
            {

                // Rows with a null image or name are skipped, as are rows whose name is empty.
                if (Convert.IsDBNull(dr["IMAGE"]) || Convert.IsDBNull(dr["NOM_FICHIER"])) continue;
                string? fileDest = dr["NOM_FICHIER"].ToString();
                if (fileDest == "") continue;
                try
                {
                    string directory = fileDest[.. fileDest.LastIndexOf(Path.DirectorySeparatorChar)];
                    // The name is split into directory and file part, and reserved characters in
                    // the file part become spaces.
                    fileDest = fileDest[(fileDest.LastIndexOf(Path.DirectorySeparatorChar) + 1)..].Replace("\\", " ").Replace("/", " ").Replace(":", " ").Replace("?", " ").Replace("*", " ").Replace("<", " ").Replace(">", " ").Replace("|", " ");
                    string extension;
                    // The extension is taken from the last dot; a name without a dot is saved as
                    // .jpg.
                    if (fileDest.Contains('.'))
                    {
                        extension = fileDest[fileDest.LastIndexOf('.')..].ToLower();
                        fileDest = fileDest[..fileDest.LastIndexOf('.')];
                    }
                    else
                    {
                        extension = ".jpg";
                    }

                    fileDest = directory + Path.DirectorySeparatorChar + fileDest;
                    var fileData = (byte[]?)dr["IMAGE"];
                    if (fileData == null) continue;
                    MemoryStream byteReader = new(fileData);
                    using SKBitmap? bitmap = SKBitmap.Decode(byteReader);
                    // Bytes that SkiaSharp cannot decode give a null bitmap, and the row is
                    // skipped without a message.
                    if (bitmap != null)
                    {
                        General.TestDirectory(directory);
                        int i = 1;
                        string? fileN = fileDest;
                        // Existing files are never overwritten. If photo.png exists, photo (1).png
                        // is tried, then photo (2).png, and so on.
                        while (File.Exists($"{fileN}{extension}"))
                        {
                            fileN = fileDest + " (" + i + ")";
                            i++;
                        }

                        // The format follows the extension. Any other extension, .jpeg included,
                        // is encoded as JPEG at quality 100 but keeps its own extension.
                        var format = extension switch
                        {
                            ".bmp" => SKEncodedImageFormat.Bmp,
                            ".png" => SKEncodedImageFormat.Png,
                            ".gif" => SKEncodedImageFormat.Gif,
                            _ => SKEncodedImageFormat.Jpeg
                        };
                        using SKImage image = SKImage.FromBitmap(bitmap);
                        using SKData data = image.Encode(format, 100);
                        using FileStream fst = File.OpenWrite($"{fileN}{extension}");
                        data.SaveTo(fst);

                        // The database is changed only once the file exists. A table named IMAGE
                        // has the bytes cleared and the saved path recorded; any other table with
                        // an ID column has the row deleted.
                        if (File.Exists($"{fileN}{extension}"))
                        {
                            // on supprime l'image
                            if (dt.TableName == "IMAGE") Pold.ExecuteQuery($"UPDATE IMAGE SET IMAGE = NULL, DOCUMENT_LIE = '{(fileN + extension).Replace("'", "''")}' WHERE ID = '{$"{dr["ID"]}".Replace("'", "''")}'");
                            else if (dr.Table.Columns.Contains("ID")) Pold.ExecuteQuery($"DELETE IMAGE WHERE ID = '{$"{dr["ID"]}".Replace("'", "''")}'");
                        }
                    }
                }
                catch (Exception exc)
                {
                    General.MessageView(exc.Message, "Action_Image", -1, General.TypeMessage.Error);
                    return "ERR:" + exc.Message;
                }
            }
            return "Ok";
        }
        
        /// <summary>
        /// Sends one mail built from the MAIL_* columns of the row, which may be the query
        /// parameter row or a renamed result row. A result other than OK is shown as a normal
        /// message, not as an error, and nothing is returned to the caller.
        /// </summary>
        private static void QuerySendMail(SmtpImapConnect siC, DataRow dr, string[] attachments)
        {
            string result = Mail.SendMail(siC, $"{dr["MAIL_AD"]}", $"{dr["MAIL_SUBJECT"]}",
                $"{dr["MAIL_BODY"]}", attachments, $"{dr["MAIL_CC"]}", $"{dr["MAIL_CCI"]}");
            if (result != "OK")
                General.MessageView(result, "Action_QuerySendMail", 0, General.TypeMessage.Normal);
        }
    }
}
