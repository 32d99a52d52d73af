/*
 * Merges a Word template with a list of data rows: the template is copied to the destination, its
 * body blocks are captured and cleared, then re-appended once per row with {column} placeholders
 * in text replaced by that row's values. It returns the destination path, or a string starting
 * with "ERR:" when the source is missing or has no main body.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Path = System.IO.Path;


namespace PridaRen.Export
{
    public static class WordExport
    {
        public static string Fusion(string fileName, string fileDest, List<DataRow> drs)
        {
            if (!File.Exists(fileName)) return "ERR:Fichier Inexistant";
            // A null or empty destination becomes a file of the same name under a "temp" folder
            // resolved against the current directory.
            if (fileDest == null || fileDest == "")
                fileDest = Path.GetFullPath(Path.Combine("temp", Path.GetFileName(fileName)));

            File.Copy(fileName, fileDest, true);

            using (WordprocessingDocument myWord = WordprocessingDocument.Open(fileDest, true))
            {
                var body = myWord.MainDocumentPart?.Document.Body;
                if (body == null) return "ERR:Format non valide";

                var templateBlocks = body.Elements().ToList();
                body.RemoveAllChildren();

                foreach (DataRow dr in drs)
                {
                    foreach (var block in templateBlocks)
                        body.Append(block.CloneNode(true));

                    // Every Text in the body is scanned, including copies appended for earlier
                    // rows; their matched placeholders were already replaced, so only the new copy
                    // still yields them.
                    foreach (Text element in body.Descendants<Text>())
                    {
                        var accs = General.GetAcc(element.Text, "{", "}");
                        foreach (string acc in accs)
                        {
                            if (dr.Table.Columns.Contains(acc))
                                element.Text = element.Text.Replace("{" + acc + "}", $"{dr[acc]}");
                        }
                    }
                }
                myWord.MainDocumentPart?.Document.Save();

                return fileDest;
            }
        }
    }
}
