using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using PridaRen.Mails;
using QRCoder;

namespace PridaRen
{
    /// <summary>
    /// Shared helpers of the library: application state set by the host, messages, truth tests,
    /// placeholder substitution, XML attribute readers, SQL literals, colours, files and dates.
    /// </summary>
    public static partial class General
    {
        public enum TypeMessage { Normal, Alert, Error }

        /// <summary>Marker written for a NULL value when the caller keeps NULLs visible.</summary>
        const string NullMarker = "ȝNULLȝ";

        // Placeholder key of the application, the same convention as PolyData.ConfianceKey.
        const string CryptKey = "<your_key>";

        // The code-page encodings (windows-1252...) exist on .NET only once their provider is registered.
        static General() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        #region # State #

        /// <summary>The application connection used by the static code; the host sets it.</summary>
        public static PolyData Pold { get; set; }

        /// <summary>The embedded XML template (PridaRen.XmlElement.xml), loaded by XmlUtilities.</summary>
        public static XDocument? XElements { get; set; }

        /// <summary>While true, MessageView prints nothing.</summary>
        public static bool StopMessage { get; set; }

        /// <summary>Cache of CompileFunction results keyed by the function text.</summary>
        public static Dictionary<string, object?> CompilResult { get; } = [];

        /// <summary>Installed fonts: lower-cased family name to file path.</summary>
        public static Dictionary<string, string> InstallFonts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Excel background of read-only cells.</summary>
        public static HexBinaryValue BackColorReadOnly { get; } = new("FFF2F2F2");

        /// <summary>Excel text colour of inactive rows.</summary>
        public static HexBinaryValue ForeColorInactif { get; } = new("FF808080");

        #endregion

        #region # Messages and host hooks #

        /// <summary>
        /// Writes the source tag, the message and, when progress is 0 to 100, the percentage to
        /// standard error. Nothing is written while StopMessage is true.
        /// </summary>
        public static void MessageView(string message, string title, int progress = 0, TypeMessage type = TypeMessage.Normal)
        {
            if (StopMessage) return;
            var sb = new StringBuilder();
            if (type != TypeMessage.Normal) sb.Append('[').Append(type).Append("] ");
            if (!string.IsNullOrEmpty(title)) sb.Append(title).Append(": ");
            sb.Append(message);
            if (progress >= 0 && progress <= 100) sb.Append(" (").Append(progress).Append(" %)");
            try { Console.Error.WriteLine(sb.ToString()); } catch { }
        }

        /// <summary>Opens a file or URL with the shell; a failure is reported through MessageView.</summary>
        public static void FollowHyperlink(string path, string arguments = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageView(ex.Message + "\r" + path, "FollowHyperlink", -1, TypeMessage.Error);
            }
        }

        /// <summary>Sends a mail with the settings of the current user and reports the result.</summary>
        public static void SendMailDoEvent(string to, string subject, string body, string[] attachments, string cc, string cci, bool ackReceipt, bool ackRead, string importance, bool directSend)
        {
            try
            {
                string result = Mail.SendMail(new SmtpImapConnect(Pold, true), to, subject, body, attachments, cc, cci, ackReceipt, ackRead, importance);
                if (result == "OK") MessageView("Message envoyé à " + to, "SendMail", -1, TypeMessage.Normal);
                else MessageView(result, "SendMail", -1, TypeMessage.Error);
            }
            catch (Exception ex)
            {
                MessageView(ex.Message, "SendMail", -1, TypeMessage.Error);
            }
        }

        #endregion

        #region # Truth and number tests #

        /// <summary>The default for null or DBNull, else the value itself.</summary>
        public static object Isnull(object? value, object defaultValue) => value == null || value is DBNull ? defaultValue : value;

        public static bool IsTrue(string? v) => (v ?? "").Trim().ToLowerInvariant() is "true" or "1" or "vrai" or "oui";

        public static bool IsFalse(string? v) => (v ?? "").Trim().ToLowerInvariant() is "false" or "0" or "faux" or "non";

        public static bool IsQuit(string? v) => (v ?? "").Trim().ToLowerInvariant() is "quit" or "quitter";

        /// <summary>True for a number written with "." or "," as decimal separator.</summary>
        public static bool IsNumeric(string? v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            return decimal.TryParse(v.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);
        }

        #endregion

        #region # Placeholder substitution #

        /// <summary>Replaces each start…end token with the value of that column in rDatas.</summary>
        public static string ReplaceAcc(List<DataRow>? rDatas, string value, bool doubleCot = true, string start = "{", string end = "}", bool notNullValue = false, bool p7 = false)
        {
            bool replaced = false;
            return ReplaceAcc(rDatas, value, ref replaced, doubleCot, start, end, notNullValue, p7);
        }

        /// <summary>
        /// Replaces each start…end token ({FIELD}, {TABLE.FIELD}, {FIELD;format}) with the value of
        /// that column taken from the first row of rDatas that has it. Unknown tokens stay as
        /// they are. NULL gives the NULL marker, or "" when notNullValue is true. replaced is set
        /// when at least one token got a non-empty value.
        /// </summary>
        public static string ReplaceAcc(List<DataRow>? rDatas, string value, ref bool replaced, bool doubleCot = true, string start = "{", string end = "}", bool notNullValue = false, bool p8 = false)
        {
            if (string.IsNullOrEmpty(value) || rDatas == null || rDatas.Count == 0 || string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
                return value ?? "";
            var sb = new StringBuilder();
            int pos = 0;
            foreach (var (at, next, token) in Tokens(value, start, end))
            {
                sb.Append(value, pos, at - pos);
                if (TryGetAccValue(rDatas, token, out object? v, out string format))
                {
                    string text;
                    if (v == null || v is DBNull) text = notNullValue ? "" : NullMarker;
                    else
                    {
                        text = format != "" && v is IFormattable f ? f.ToString(format, CultureInfo.CurrentCulture) : $"{v}";
                        if (text != "") replaced = true;
                    }
                    if (doubleCot) text = text.Replace("'", "''");
                    sb.Append(text);
                }
                else sb.Append(value, at, next - at);
                pos = next;
            }
            sb.Append(value, pos, value.Length - pos);
            return sb.ToString();
        }

        static bool TryGetAccValue(List<DataRow> rDatas, string token, out object? value, out string format)
        {
            value = null;
            format = "";
            string name = token.Trim();
            int f = name.IndexOf(';');
            if (f >= 0)
            {
                format = name[(f + 1)..];
                name = name[..f].Trim();
            }
            if (name == "") return false;
            // The rows are searched in order: the current row first, then its parents.
            foreach (DataRow dr in rDatas)
            {
                if (dr?.Table == null || dr.RowState == DataRowState.Deleted) continue;
                if (dr.Table.Columns.Contains(name))
                {
                    value = dr[name];
                    return true;
                }
            }
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                string table = name[..dot];
                string field = name[(dot + 1)..];
                foreach (DataRow dr in rDatas)
                {
                    if (dr?.Table == null || dr.RowState == DataRowState.Deleted) continue;
                    if (string.Equals(dr.Table.TableName, table, StringComparison.OrdinalIgnoreCase) && dr.Table.Columns.Contains(field))
                    {
                        value = dr[field];
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The texts of the start…end tokens, in order.</summary>
        public static List<string> GetAcc(string text, string start, string end)
            => string.IsNullOrEmpty(text) || string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end) ? [] : [.. Tokens(text, start, end).Select(t => t.Token)];

        /// <summary>
        /// The start…end tokens of a text: where each begins, where the text after it begins, and
        /// its content. A second start inside a token: the token really begins at the inner one.
        /// </summary>
        static IEnumerable<(int At, int Next, string Token)> Tokens(string text, string start, string end)
        {
            int pos = 0;
            while (pos < text.Length)
            {
                int i = text.IndexOf(start, pos, StringComparison.Ordinal);
                if (i < 0) yield break;
                int j = text.IndexOf(end, i + start.Length, StringComparison.Ordinal);
                if (j < 0) yield break;
                int inner = text.LastIndexOf(start, j - 1, j - i - start.Length, StringComparison.Ordinal);
                if (inner >= 0) i = inner;
                yield return (i, j + end.Length, text[(i + start.Length)..j]);
                pos = j + end.Length;
            }
        }

        /// <summary>True when the value is exactly one {NAME} token.</summary>
        public static bool IsFieldName(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 3 || value[0] != '{' || value[^1] != '}') return false;
            string inner = value[1..^1];
            return inner.Trim() != "" && !inner.Contains('{') && !inner.Contains('}');
        }

        #endregion

        #region # XML attribute helpers #

        static string? Att(XmlElement? elt, string name) => elt != null && elt.HasAttribute(name) ? elt.GetAttribute(name) : null;

        public static bool GetBoolAtt(XmlElement? elt, string name) => IsTrue(Att(elt, name));

        public static decimal GetDecimalAtt(XmlElement? elt, string name)
            => decimal.TryParse((Att(elt, name) ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        public static float GetFloatAtt(XmlElement? elt, string name)
            => float.TryParse((Att(elt, name) ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;

        public static string GetStringAtt(XmlElement? elt, string name) => Att(elt, name) ?? "";

        /// <summary>The document element of an XML text; null when the text is not XML.</summary>
        public static XmlElement? GetXmlElementFromString(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch { return null; }
        }

        #endregion

        #region # SQL and data #

        public static bool ColumnIsNumeric(DataColumn? column) => PolyData.DataColumnIsNumeric(column!);

        /// <summary>
        /// The comparison part of a WHERE on this column: " = literal", or " IS NULL" for a null
        /// value. Texts have their quotes doubled, numbers are invariant, dates ISO.
        /// </summary>
        public static string ProtoTypedata(DataColumn column, object value, bool p3)
        {
            string literal = SqlLiteral(value);
            return literal == "NULL" ? " IS NULL" : " = " + literal;
        }

        /// <summary>A T-SQL literal for a value.</summary>
        static string SqlLiteral(object? value)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return "NULL";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case bool b:
                    return b ? "1" : "0";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case IFormattable f when value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + $"{value}".Replace("'", "''") + "'";
            }
        }

        /// <summary>The value of the column, for an SqlParameter.</summary>
        public static object GetSQLType(DataRow dr, DataColumn column) => dr[column] ?? DBNull.Value;

        /// <summary>True when a byte[] column holds different current and original arrays.</summary>
        public static bool IsBytesChanged(DataColumn column, DataRow dr)
        {
            if (column.DataType != typeof(byte[])) return false;
            if (!dr.HasVersion(DataRowVersion.Original) || !dr.HasVersion(DataRowVersion.Current)) return false;
            var cur = dr[column, DataRowVersion.Current] as byte[];
            var ori = dr[column, DataRowVersion.Original] as byte[];
            if (cur == null && ori == null) return false;
            if (cur == null || ori == null) return true;
            return !cur.AsSpan().SequenceEqual(ori);
        }

        /// <summary>Removes the table aliases of an ORDER BY list: "T.COL DESC, B.X" → "COL DESC, X".</summary>
        public static string GetSQLStringWithoutAlias(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql ?? "";
            return string.Join(",", sql.Split(',').Select(part =>
            {
                string p = part;
                int lead = p.Length - p.TrimStart().Length;
                string body = p.TrimStart();
                int sp = body.IndexOfAny([' ', '\t', '\r', '\n']);
                string name = sp < 0 ? body : body[..sp];
                string rest = sp < 0 ? "" : body[sp..];
                // Only the last part of a dotted name stays, brackets included.
                if (!name.Contains('(') && name.Contains('.')) name = name[(name.LastIndexOf('.') + 1)..];
                return p[..lead] + name + rest;
            }));
        }

        /// <summary>True for a plain SELECT statement that can be wrapped as a sub-query.</summary>
        public static bool SQLIsSelect(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return false;
            string s = sql.TrimStart();
            if (!s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || (s.Length > 6 && !char.IsWhiteSpace(s[6]))) return false;
            string u = " " + s.ToUpperInvariant().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ') + " ";
            // Several statements, a SELECT INTO or a FOR XML cannot be wrapped.
            return !u.Contains(';') && !u.Contains(" INTO ") && !u.Contains(" FOR XML ") && !u.Contains(" FOR JSON ")
                && !u.Contains(" UPDATE ") && !u.Contains(" DELETE ") && !u.Contains(" INSERT ") && !u.Contains(" EXEC ");
        }

        /// <summary>
        /// Loads "¦"-separated rows of "¶"-separated values into dt, by position in its column
        /// order, each converted to the column type (bool through IsTrue). Missing or
        /// unconvertible values stay DBNull.
        /// </summary>
        public static void LoadDatatableWithStringValue(DataTable dt, string value, string rowSeparator, string columnSeparator)
        {
            if (dt == null || string.IsNullOrEmpty(value)) return;
            foreach (string line in value.Split(rowSeparator))
            {
                if (line.Trim() == "") continue;
                string[] values = line.Split(columnSeparator);
                DataRow dr = dt.NewRow();
                for (int i = 0; i < values.Length && i < dt.Columns.Count; i++)
                    dr[i] = ConvertToColumn(dt.Columns[i], values[i]);
                dt.Rows.Add(dr);
            }
        }

        static object ConvertToColumn(DataColumn column, string value)
        {
            Type t = column.DataType;
            if (t == typeof(string)) return value;
            string v = value.Trim();
            if (v == "") return DBNull.Value;
            if (t == typeof(bool)) return IsTrue(v);
            try { return Convert.ChangeType(ColumnIsNumeric(column) ? v.Replace(',', '.') : v, t, CultureInfo.InvariantCulture); }
            catch { return DBNull.Value; }
        }

        /// <summary>
        /// Writes dt as delimited text (separator "" = ";"), appending or overwriting, with an
        /// optional header line; encoding by name, null or "" = UTF-8.
        /// </summary>
        public static void SaveDataTableToFile(DataTable dt, string fileName, bool append, bool withHeader, string separator, bool openFile, string? encoding)
        {
            if (string.IsNullOrEmpty(separator)) separator = ";";
            Encoding enc;
            try { enc = string.IsNullOrEmpty(encoding) ? new UTF8Encoding(false) : Encoding.GetEncoding(encoding); }
            catch { enc = new UTF8Encoding(false); }
            string? dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(dir)) TestDirectory(dir);
            bool writeHeader = withHeader && !(append && File.Exists(fileName) && new FileInfo(fileName).Length > 0);
            using var sw = new StreamWriter(fileName, append, enc);
            string Cell(object? o)
            {
                string s = o switch
                {
                    null or DBNull => "",
                    DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("d", CultureInfo.CurrentCulture) : d.ToString(CultureInfo.CurrentCulture),
                    byte[] b => Convert.ToBase64String(b),
                    _ => $"{o}"
                };
                return s.Contains(separator) || s.Contains('"') || s.Contains('\n') || s.Contains('\r') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
            }
            if (writeHeader) sw.WriteLine(string.Join(separator, dt.Columns.Cast<DataColumn>().Select(c => Cell(c.ColumnName))));
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                sw.WriteLine(string.Join(separator, dr.ItemArray.Select(Cell)));
            }
            sw.Close();
            if (openFile) FollowHyperlink(fileName);
        }

        static byte[] CryptKeyBytes() => SHA256.HashData(Encoding.UTF8.GetBytes(CryptKey));

        /// <summary>
        /// AES-256/CBC/PKCS7 with key SHA-256("&lt;your_key&gt;"); input is Base64 of IV (16 bytes)
        /// followed by the cipher text. Null when the text can't be decrypted.
        /// </summary>
        public static string? Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            try
            {
                byte[] data = Convert.FromBase64String(cipherText.Trim());
                if (data.Length < 32 || (data.Length - 16) % 16 != 0) return null;
                using var aes = Aes.Create();
                aes.Key = CryptKeyBytes();
                byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
                return new UTF8Encoding(false, true).GetString(plain);
            }
            catch { return null; }
        }

        static DataTable? traductions;
        static readonly object traductionLock = new();

        /// <summary>
        /// The translation of a text in a language, read once from TRADUCTION through Pold; the
        /// text unchanged when there is none.
        /// </summary>
        public static string GetTraduction(string value, string language)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(language)) return value;
            DataTable? dt;
            lock (traductionLock)
            {
                if (traductions == null && Pold != null)
                {
                    try { traductions = Pold.GetDataQuery("SELECT LANGUE, TEXTE, TRADUCTION FROM TRADUCTION") ?? new DataTable(); }
                    catch { traductions = new DataTable(); }
                }
                dt = traductions;
            }
            if (dt == null || dt.Columns.Count < 3) return value;
            foreach (DataRow dr in dt.Rows)
            {
                if (string.Equals($"{dr[0]}", language, StringComparison.OrdinalIgnoreCase) && $"{dr[1]}" == value && dr[2] is not DBNull)
                    return $"{dr[2]}";
            }
            return value;
        }

        #endregion

        #region # Colours #

        /// <summary>A colour name, "#RRGGBB" or "r,g,b" as upper-case "FFRRGGBB"; null when empty or unknown.</summary>
        public static HexBinaryValue? GetHexBinaryRgbColor(string color, HexBinaryValue? defaultValue)
        {
            int[]? rgb = ParseColor(color);
            if (rgb == null) return defaultValue;
            return new HexBinaryValue($"FF{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}");
        }

        /// <summary>{r, g, b} of a colour; the default when color is empty; null for transparent.</summary>
        public static int[]? GetRgbColor(string color, string defaultColor)
        {
            if (string.IsNullOrWhiteSpace(color)) color = defaultColor ?? "";
            if (color.Trim().Equals("transparent", StringComparison.OrdinalIgnoreCase)) return null;
            return ParseColor(color) ?? ParseColor(defaultColor);
        }

        static int[]? ParseColor(string? color)
        {
            if (string.IsNullOrWhiteSpace(color)) return null;
            string c = color.Trim();
            if (c.Equals("transparent", StringComparison.OrdinalIgnoreCase)) return null;
            if (c.StartsWith('#'))
            {
                string h = c[1..];
                if (h.Length == 3) h = string.Concat(h.Select(ch => $"{ch}{ch}"));
                if (h.Length == 8) h = h[2..];
                if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
                    return [(v >> 16) & 255, (v >> 8) & 255, v & 255];
                return null;
            }
            if (c.Contains(','))
            {
                string[] p = c.Split(',');
                if (p.Length >= 3 && byte.TryParse(p[0].Trim(), out byte r) && byte.TryParse(p[1].Trim(), out byte g) && byte.TryParse(p[2].Trim(), out byte b))
                    return [r, g, b];
                return null;
            }
            var known = System.Drawing.Color.FromName(c);
            if (known.IsKnownColor && known.A != 0) return [known.R, known.G, known.B];
            return null;
        }

        #endregion

        #region # Files, bytes, texts #

        /// <summary>Creates the directory when it does not exist.</summary>
        public static void TestDirectory(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) return;
            try { if (!Directory.Exists(directory)) Directory.CreateDirectory(directory); }
            catch (Exception ex) { MessageView(ex.Message, "TestDirectory", -1, TypeMessage.Error); }
        }

        /// <summary>True when every segment of the path is a valid file name.</summary>
        public static bool IsValidFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            char[] invalid = ['<', '>', '"', '|', '?', '*', .. Enumerable.Range(0, 32).Select(i => (char)i)];
            string[] segments = fileName.Split('\\', '/');
            for (int i = 0; i < segments.Length; i++)
            {
                string s = segments[i];
                // A drive prefix "C:" is allowed as the first segment only.
                if (i == 0 && s.Length == 2 && s[1] == ':' && char.IsLetter(s[0])) continue;
                if (s.IndexOfAny(invalid) >= 0 || s.Contains(':')) return false;
            }
            return segments[^1].Trim() != "";
        }

        /// <summary>Appends a timestamped line to error.log in the current directory.</summary>
        public static void WriteErrorToFile(string message, string source)
        {
            try
            {
                File.AppendAllText("error.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{source}\t{message?.Replace("\r", " ").Replace("\n", " ")}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>Elapsed seconds between two dates, as text.</summary>
        public static string GetDifTimeSecond(DateTime start, DateTime end)
            => (end - start).TotalSeconds.ToString("0.##", CultureInfo.CurrentCulture) + " s";

        /// <summary>The PNG bytes of a QR code; null on failure.</summary>
        public static byte[]? GetQRCode(string text, int pixelsPerModule)
        {
            try
            {
                using var generator = new QRCodeGenerator();
                using QRCodeData data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.Q);
                return new PngByteQRCode(data).GetGraphic(pixelsPerModule <= 0 ? 20 : pixelsPerModule);
            }
            catch { return null; }
        }

        /// <summary>Bytes of a hex text (white space ignored); [] when it is not hex. Never throws.</summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return [];
            var sb = new StringBuilder(hex.Length);
            foreach (char c in hex) if (!char.IsWhiteSpace(c)) sb.Append(c);
            if (sb.Length % 2 != 0) return [];
            try { return Convert.FromHexString(sb.ToString()); }
            catch { return []; }
        }

        /// <summary>Bytes written as decimal numbers split by separator ("137 80 78"); null on failure.</summary>
        public static byte[]? GetBytesFromString(string value, string separator)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                return value.Split(string.IsNullOrEmpty(separator) ? " " : separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => byte.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            catch { return null; }
        }

        /// <summary>The remaining bytes of a stream, from its current position.</summary>
        public static byte[] GetBytesFromStream(Stream stream)
        {
            if (stream == null) return [];
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>Strips the trailing decimal zeros: "12,500" → "12,5", "12,000" → "12" (current culture).</summary>
        public static string NumberWithoutRightZero(string number)
        {
            if (string.IsNullOrEmpty(number)) return number ?? "";
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            int i = number.LastIndexOf(sep, StringComparison.Ordinal);
            if (i < 0) return number;
            string s = number.TrimEnd('0');
            if (s.EndsWith(sep, StringComparison.Ordinal)) s = s[..^sep.Length];
            return s;
        }

        /// <summary>The text in FormD without its non-spacing marks ("é" → "e").</summary>
        public static string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        static readonly string[] DateFormats =
        [
            "dd/MM/yy", "dd/MM/yyyy", "d/M/yy", "d/M/yyyy", "ddMMyy", "ddMMyyyy",
            "dd/MM/yy HH:mm", "dd/MM/yyyy HH:mm", "dd/MM/yy HH:mm:ss", "dd/MM/yyyy HH:mm:ss",
            "d/M/yy H:mm", "d/M/yyyy H:mm", "d/M/yy H:mm:ss", "d/M/yyyy H:mm:ss",
            "ddMMyy HHmm", "ddMMyyyy HHmm", "ddMMyyHHmm", "ddMMyyyyHHmm",
            "HH:mm", "H:mm", "HH:mm:ss", "H:mm:ss", "HHmm"
        ];

        /// <summary>
        /// A date typed in a form field (dd/MM/yy, dd/MM/yyyy, ddMMyy, ddMMyyyy, optional time, or
        /// a time alone HH:mm); "-" and "." are accepted as date separators, "h" and "." as time
        /// separators. Null when the text is not one. A time alone is on today's date.
        /// </summary>
        public static DateTime? GetValidSequoiaDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string v = string.Join(' ', value.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));
            // Date part separators "-" and "." become "/"; a time written 14h30 becomes 14:30.
            string[] parts = v.Split(' ');
            for (int k = 0; k < parts.Length; k++)
            {
                string p = parts[k];
                bool isTime = p.Contains(':') || p.Contains('h', StringComparison.OrdinalIgnoreCase) || (parts.Length == 2 && k == 1);
                if (isTime) parts[k] = p.Replace('h', ':').Replace('H', ':').Replace('.', ':').TrimEnd(':');
                else parts[k] = p.Replace('-', '/').Replace('.', '/');
            }
            v = string.Join(' ', parts);
            if (DateTime.TryParseExact(v, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out DateTime d))
            {
                // A time alone has year 1: put it on today's date.
                if (d.Year == 1 && d.Month == 1 && d.Day == 1) d = DateTime.Today + d.TimeOfDay;
                return d;
            }
            return null;
        }

        #endregion
    }
}
