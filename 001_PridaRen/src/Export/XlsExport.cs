/*
 * Writes a DataTable into one sheet of an .xlsx workbook through the Open XML SDK, and separately
 * sets print options on a sheet. InsertData opens or creates the file and loads the stylesheet's
 * fills, fonts, number formats and cell formats into string-keyed lists, so that a matching style
 * is reused instead of appended. It then rebuilds the sheet's SheetData as one XML string. Rows
 * above the range are copied, header and data rows are written with existing cells outside the
 * target columns kept, and later rows are copied. GetRowColumnFromCell and GetCellRef convert
 * between "B3"-style references and 1-based indexes. AdjustPrint works on an existing file by
 * sheet name.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2013.ExcelAc;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PridaRen.Polymorphe;

namespace PridaRen.Export
{
    public static class XlsExport
    {
		/// <summary>
		/// Fills the rectangle from startCell to endCell, which is derived from the column and row
		/// counts when null, keeping the rest of the sheet. pcs selects and styles the exported
		/// columns; withBorder, autoColumnWith and wrapText control borders, column widths and
		/// wrapping.
		/// </summary>
		public static void InsertData(string xlsFile, DataTable dt, List<PolyColumn>? pcs, string sheetName, string startCell, string? endCell, bool withColumnHeader, bool withBorder = false, bool autoColumnWith = false, bool wrapText = true)
		{
			// Start time, used only for the elapsed-time message at the end.
			DateTime t0 = DateTime.Now;

			if (xlsFile == null)
                xlsFile = Path.GetFullPath("Temp\\Export Séquoia " + DateTime.Now.ToString("ddMMyy HHmmss") + ".xlsx");

            // With no column list, every DataTable column becomes a PolyColumn except those named
            // with a "__" prefix. Those columns hold data used internally, such as "__ArboView"
            // below.
            if (pcs == null)
            {
                pcs = [];
                foreach (DataColumn dc in dt.Columns)
                    if (!dc.ColumnName.StartsWith("__"))
                        pcs.Add(new PolyColumn(dc.ColumnName, dt));
            }
            else
                pcs = pcs.Where(pc => !(pc.Field ?? "").StartsWith("__")).ToList();

            // An existing file is edited in place; otherwise a new package is created and filled
            // by CreateWorkBook.
            using (SpreadsheetDocument spreadsheet = File.Exists(xlsFile) ? SpreadsheetDocument.Open(xlsFile, true) : SpreadsheetDocument.Create(xlsFile, SpreadsheetDocumentType.Workbook))
            {
                if (spreadsheet.WorkbookPart == null)
                    CreateWorkBook(spreadsheet);

                WorkbookPart wbPart = spreadsheet.WorkbookPart!;
                // Without a styles part nothing is written; the return leaves the using block,
                // which disposes the document.
                if (wbPart.WorkbookStylesPart == null)
                    return;

                // GetWorksheetPartByName falls back to the first sheet when sheetName is not
                // found.
                WorksheetPart wsPart = GetWorksheetPartByName(wbPart, sheetName);
                int rowIndex = 0, colIndex = 0;

                Stylesheet stylesheet = wbPart.WorkbookStylesPart.Stylesheet;
                if (stylesheet == null)
                    return;

                stylesheet.NumberingFormats ??= new();
                CellFormats cellFormats = stylesheet.CellFormats ?? new();
                Fills fills = stylesheet.Fills ?? new();
                Fonts fonts = stylesheet.Fonts ?? new();
                Borders borders = stylesheet.Borders ?? new();
                NumberingFormats numberingFormats = stylesheet.NumberingFormats;

                // Border enveloppant
                Border envelopBorder = new()
                {
                    LeftBorder = new LeftBorder { Style = BorderStyleValues.Thin },
                    RightBorder = new RightBorder { Style = BorderStyleValues.Thin },
                    TopBorder = new TopBorder { Style = BorderStyleValues.Thin },
                    BottomBorder = new BottomBorder { Style = BorderStyleValues.Thin }
                };
                // The border is appended in every case, but its index is used only when withBorder
                // is set; otherwise cells refer to border 0.
                borders.Append(envelopBorder);

                uint borderEnveloppant = withBorder ? (uint)borders.ChildElements.Count - 1 : 0;
                CellFormat? envelopCf = null;// Style
                uint envelopCfIndex = 0; // indice dans cellFormats
                if (withBorder)
                {
                    // This bordered, wrapping format is used for cells that would otherwise get
                    // style 0 (see the default-style branch below).
                    envelopCf = new() { BorderId = borderEnveloppant, ApplyBorder = true, Alignment = new() { WrapText = true } };
                    cellFormats.Append(envelopCf);
                    envelopCfIndex = (uint)cellFormats.ChildElements.Count - 1;
                }
                // Each entry holds the foreground RGB of the fill at the same position, so IndexOf
                // on this list yields a fill id. Fills without a colour give null entries.
                List<string> lFills = [];
                foreach (Fill f in fills.Cast<Fill>())
                    lFills.Add(f.PatternFill?.ForegroundColor?.Rgb!);

                List< string> lFonts = [];
                // Each font becomes a key "name;size;rgb;bold;italic;underline". The key built
                // from a PolyFont later is matched against these keys to reuse a font id.
                lFonts.AddRange(from Font fo in fonts.Cast<Font>().Cast<Font>()
                    select $"{fo.FontName?.Val};{fo.FontSize?.Val};{fo.Color?.Rgb};{(fo.Bold != null)};{(fo.Italic != null)};{(fo.Underline != null)}");

				List<string> lNumberFormats = [];
				foreach (NumberingFormat nf in numberingFormats.Cast<NumberingFormat>())
					lNumberFormats.Add(nf.FormatCode!);
				// A format string's list index is its element's index in numberingFormats.
				// An empty list gets "General" first.
				if (lNumberFormats.Count == 0)
				{
					numberingFormats.Append(new NumberingFormat() { NumberFormatId = 0, FormatCode = "General" });
					lNumberFormats.Add("General");
				}

				// Keys of the existing cell formats, searched later with IndexOf so that a list
				// position is also a cellFormats index.
				List< string> lCellFormats = [];
				lCellFormats.AddRange(from CellFormat cf in cellFormats.Cast<CellFormat>().Cast<CellFormat>()
					select $"{cf.FillId};{cf.FontId};{cf.Alignment?.Horizontal};{cf.Alignment?.Vertical};{cf.Alignment?.WrapText}");

				(int startRow, int startColumn) = GetRowColumnFromCell(startCell);
                rowIndex = startRow;

                int endRow = -1, endColumn = -1;
                // Derived end: with startCell "B3", four columns and ten rows, the column is
                // 2+4-1=5 and the row is 3+10 with a header, giving "E13". The header is then on
                // row 3 and the data on rows 4 to 13; without a header the end is "E12".
                if (endCell == null)
                    endCell = GetCellRef(startColumn + pcs.Count - 1, startRow + dt.Rows.Count - (withColumnHeader ? 0 : 1), false);

                (endRow, endColumn) = GetRowColumnFromCell(endCell);

                if (wsPart != null && stylesheet != null)
                {
                    uint fillIndex, fontIndex, cellIndex, cxfIndex;
                    string celRef;

                    SheetData? sheetData = wsPart.Worksheet?.GetFirstChild<SheetData>();
                    // Estimated width per column index, the largest seen so far, applied only when
                    // autoColumnWith is set.
                    Dictionary<int, double> dColWidth = [];

                    Row? row;
                    // The whole new content of SheetData is built here and assigned in one step at
                    // the end. Any existing row not appended to it is lost.
                    StringBuilder sb = new();


					if (sheetData != null)
                    {
                        // Rows above the range are kept unchanged.
                        foreach (Row r in sheetData.Elements<Row>().Where(r => r.RowIndex != null && r.RowIndex < startRow))
                            sb.Append(r.OuterXml);


                        // Titre colonnes
                        if (withColumnHeader)
                        {
                            // Style pour l'en-tête
                            Fill cfBackColor = new(new PatternFill(new ForegroundColor { Rgb = "FF808080" }) { PatternType = PatternValues.Solid });
                            fills.Append(cfBackColor);
                            lFills.Add("FF808080");
                            fillIndex = (uint)fills.ChildElements.Count - 1;

                            Font cfFont = new(new FontName { Val = "Calibri" }, new FontSize { Val = 11 }, new Bold(), new Color { Rgb = "FFFFFFFF" });
                            fonts.Append(cfFont);
                            lFonts.Add("Calibri;11;FFFFFFFF;true;false;false");
                            fontIndex = (uint)fonts.ChildElements.Count - 1;

                            CellFormat cf = new() { FillId = fillIndex, FontId = fontIndex, BorderId = borderEnveloppant, Alignment = new()  { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center } };
                            cellFormats.Append(cf);
                            lCellFormats.Add($"{fillIndex};{fontIndex};center;center");
                            cxfIndex = (uint)cellFormats.ChildElements.Count - 1;

                            colIndex = startColumn;
                            // An existing header row keeps its attributes and its cells outside
                            // the exported columns, as data rows do.
                            row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == rowIndex);
                            sb.Append("<x:row");
                            if (row == null)
                                sb.Append($" r=\"{rowIndex}\">");
                            else
                            {
                                AppendRowAttributes(row, sb);
                                // Existing cells left of the range are copied before the new
                                // cells, and those right of endColumn after them. This keeps the
                                // cells of each row in column order.
                                InsertCell(row, 0, startColumn - 1, sb);
                            }
                            foreach (PolyColumn pc in pcs)
                            {
                                // Titles are written as formula-string cells with the text
                                // HTML-encoded for XML.
                                sb.Append($"<x:c r=\"{GetCellRef(colIndex, rowIndex)}\" s=\"{cxfIndex}\" t=\"str\"><x:v>{WebUtility.HtmlEncode(pc.Title)}</x:v></x:c>");
                                // Columns beyond endColumn are not written, even if pcs has more.
                                if (++colIndex > endColumn)
                                    break;
                            }
                            if (row != null)
                                InsertCell(row, endColumn + 1, 99999, sb);
                            sb.Append("</x:row>");
                            rowIndex++;
                        }

                        int maxRow = dt.Rows.Count;
                        bool isArboView = dt.Columns.Contains("__ArboView");

                        // Lignes
                        foreach (DataRow dr in dt.Rows)
                        {
                            // rowIndex is the sheet row number, not the count of exported rows, so
                            // the progress message appears whenever a sheet row number is a
                            // multiple of 1000.
                            if (rowIndex % 1_000 == 0)
                                General.MessageView($"Export {rowIndex}/{maxRow}", "");

                            colIndex = startColumn;
                            bool start = true;

                            row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == rowIndex);
                            sb.Append("<x:row");
                            if (row == null)
                            {
                                sb.Append($" r=\"{rowIndex}\"");
                                if (isArboView)
                                {
                                    // The tree level is the key length divided by 3, minus 1. For
                                    // example, a key of 6 characters gives level 1, and a key of 3
                                    // characters gives 0, which writes no attribute. Existing rows
                                    // keep their own attributes instead.
                                    int outlineLevel = $"{dr["__ArboView"]}".Length / 3 - 1;
                                    if (outlineLevel > 0)
                                        sb.Append($" outlineLevel =\"{(byte)outlineLevel}\"");
                                }
                                sb.Append('>');
                            }
                            else
                            {
                                AppendRowAttributes(row, sb);

                                InsertCell(row, 0, startColumn - 1, sb);
                            }

							foreach (PolyColumn pc in pcs)
							{
								if (pc.Field == null) continue;
								// Characters not allowed in XML are removed before the text is
								// stored.
								string c = SanitizeXmlString($"{dr[pc.Field]}");
								// Only the first written column is indented, with three dots per
								// tree level; a 6-character key adds "...".
								if (start && isArboView)
									c = "".PadLeft(3 * ($"{dr["__ArboView"]}".Length / 3 - 1), '.') + c;

								// value is the displayed text used only for the width estimate; c
								// is what is stored in the cell.
								string value = c;

								// For width, only the first line counts: "ab\r\ncd" becomes
								// "abÐÐcd", which splits to "ab".
								if (c.Contains('\r') || c.Contains('\n'))
									value = c.Replace("\r", "Ð").Replace("\n", "Ð").Split("Ð")[0];
								
								bool isFillDefaultStyle = false, isFontDefaultStyle = false, isFormatDefaultStyle = false;
								start = false;

								// cellIndex first holds a number-format id. The style step below
								// turns it into a cellFormats index, which is what ends up in the
								// s attribute.
								cellIndex = fillIndex = fontIndex = 0;
								celRef = GetCellRef(colIndex, rowIndex);



								// Existing cell c1, the row and a column entry c2 covering exactly
								// this column are the places, in that order of priority, from
								// which a cell inherits fill, font and number format.
								Cell? c1 = row?.Elements<Cell>().FirstOrDefault(c => (string)c.CellReference! == celRef);
								Columns cs = wsPart.Worksheet.GetFirstChild<Columns>()!;
                                Column? c2 = cs?.Elements<Column>().FirstOrDefault(c => (c.Min?.Value ?? 0) == colIndex && (c.Max?.Value ?? 0) == colIndex);

								// The type comes from the column's data type, plus the value for
								// the inline-string case.
								string dataType = GetXlsStringDataType(pc.Column!, c);
                                sb.Append($"<x:c r=\"{celRef}\" t=\"{dataType}\"");

								// Booleans are written as 1/0, as the format requires.
								if (dataType == "b" && c != "")
									c = Convert.ToBoolean(c) ? "1" : "0";

								// Format number
								PolyFont pf = pc.Font(dr);
								HexBinaryValue? BackColor = pc.BackColor(dr);
								HexBinaryValue? ForeColor = pc.ForeColor(dr);
								string xlsFormat = pc.Format(dr) ?? "";

								switch (dataType)
								{
									case "n":
										// An integer column without a format gets "N0", which
										// XlsFormat turns into "#,#0".
										if (xlsFormat == "" && (pc.Column?.DataType + "").StartsWith("System.Int"))
											xlsFormat = "N0";

										xlsFormat = XlsFormat(xlsFormat);
										if (c != "")
										{
											// The number is formatted with the Excel code only to
											// measure its displayed length.
											value = Convert.ToDouble(c).ToString(xlsFormat);
											// The cell stores the number with a point, whatever
											// the culture.
											c = Convert.ToDouble(c).ToString(CultureInfo.InvariantCulture);
										}
										break;
									case "d":
										// With no format, the time part decides the pattern. A
										// time of "14:30" adds " HH:mm", "14:30:00" adds "
										// HH:mm:ss", and a midnight time adds nothing.
										if (xlsFormat == "" && c != "")
										{
											xlsFormat = "dd/MM/yy";
											string[] parts = c.Split(' ');
											if (parts.Length > 1 && parts[1] != "00:00" && parts[1] != "00:00:00")
												xlsFormat += " HH:mm" + (parts[1].Length > 5 ? ":ss" : "");
										}
										else
											switch (xlsFormat)
											{
												case "d":
													xlsFormat = "dd/MM/yyyy";// dd/MM/yyyy
													break;
												case "D":
													xlsFormat = "dddd dd MMMM yyyy";// dddd dd MMMM yyyy
													break;
												case "f":
													xlsFormat = "dddd dd MMMM yyyy HH:mm";// dddd dd MMMM yyyy HH:mm
													break;
												case "F":
													xlsFormat = "dddd dd MMMM yyyy HH:mm:ss";// dddd dd MMMM yyyy HH:mm:ss
													break;
												case "g":
													xlsFormat = "dd/MM/yy HH:mm";
													break;
												case "G":
													xlsFormat = "dd/MM/yy HH:mm:ss";
													break;
												case "m":
													xlsFormat = "dd MMMM";// dd MMMM
													break;
												case "M":
													xlsFormat = "dd MMMM";// dd MMMM
													break;
												case "r":
													xlsFormat = "ddd, dd MMM yyyy HH:mm:ss GMT";// ddd, dd MMM yyyy HH:mm:ss GMT
													break;
												case "s":
													xlsFormat = "yyyy-MM-ddTHH:mm:ss";// yyyy-MM-ddTHH:mm:ss
													break;
												case "t":
													xlsFormat = "HH:mm";// HH:mm
													break;
												case "T":
													xlsFormat = "HH:mm:ss";// HH:mm:ss
													break;
												case "u":
													xlsFormat = "yyyy-MM-dd HH:mm:ssZ";// yyyy-MM-dd HH:mm:ssZ
													break;
												case "U":
													xlsFormat = "dddd dd MMMM yyyy HH:mm:ssZ";// dddd dd MMMM yyyy HH:mm:ssZ
													break;
												case "y":
												case "Y":
													xlsFormat = "MMMM yyyy";// MMMM yyyy
													break;
											}

										if (c != "")
										{
											value = Convert.ToDateTime(c).ToString(xlsFormat);
                                            // The stored value is ISO text in the invariant
                                            // culture; value keeps the formatted text for the
                                            // width estimate.
                                            c = Convert.ToDateTime(c).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                                        }
										break;
								}

								if (BackColor != null)
								{
									// A colour already known reuses its fill; a new colour appends
									// a solid fill and records it at the matching list position.
									int d = lFills.IndexOf(BackColor);
									if (d == -1)
									{
                                        Fill cfBackColor = new(new PatternFill(new ForegroundColor { Rgb = BackColor }) { PatternType = PatternValues.Solid });

										fills.Append(cfBackColor);

										fillIndex = (uint)fills.ChildElements.Count - 1;

										lFills.Add(BackColor);
									}
									else
										fillIndex = (uint)d;
								}
								else
								{
									// Without a row colour, the fill is inherited from the cell's,
									// the row's or the column's format. If none of them has a
									// style, the fill is marked as default.
									if (c1?.StyleIndex != null)
										fillIndex = (uint)((cellFormats.ChildElements[(int)c1.StyleIndex.Value] as CellFormat)?.FillId ?? 0u);
									else
										if (row?.StyleIndex != null)
											fillIndex = (uint)((cellFormats.ChildElements[(int)row.StyleIndex.Value] as CellFormat)?.FillId ?? 0u);
										else
											if (c2?.Style != null)
												fillIndex = (uint)((cellFormats.ChildElements[(int)c2.Style.Value] as CellFormat)?.FillId ?? 0u);
											else
												isFillDefaultStyle = true;
								}

								// The font is inherited the same way only for a default font with
								// no text colour; anything else looks up or creates a font by its
								// key.
								if (pf.IsDefaultFont && pc != null && ForeColor == null)
								{
									if (c1?.StyleIndex != null)
										fontIndex = (uint)((cellFormats.ChildElements[(int)c1.StyleIndex.Value] as CellFormat)?.FontId ?? 0u);
									else
										if (row?.StyleIndex != null)
											fontIndex = (uint)((cellFormats.ChildElements[(int)row.StyleIndex.Value] as CellFormat)?.FontId ?? 0u);
										else
											if (c2?.Style != null)
												fontIndex = (uint)((cellFormats.ChildElements[(int)c2.Style.Value] as CellFormat)?.FontId ?? 0u);
											else
												isFontDefaultStyle = true;
								}
								else
								{
									string sFontStyle = $"{pf.Name};{pf.Size};{ForeColor};{pf.Bold};{pf.Italic};{pf.Underline}";
									int d = lFonts.IndexOf(sFontStyle);
									if (d == -1)
									{
                                        // The font is built in the same order of parts as the key,
                                        // so a later identical request finds it in lFonts.
                                        Font cfFont = new(new FontName { Val = pf.Name! }, new FontSize { Val = pf.Size });
										if (ForeColor != null)
                                            cfFont.Append(new Color { Rgb = ForeColor });
										if (pf.Bold)
											cfFont.Append(new Bold());
										if (pf.Italic)
											cfFont.Append(new Italic());
										if (pf.Underline)
											cfFont.Append(new Underline());

										fonts.Append(cfFont);
										fontIndex = (uint)fonts.ChildElements.Count - 1;
										lFonts.Add(sFontStyle);
									}
									else
										fontIndex = (uint)d;
								}

								if (xlsFormat != "")
								{
									// A format beginning with "aes" in any case clears the cell
									// and uses number format 0.
									if (xlsFormat.StartsWith("aes", StringComparison.CurrentCultureIgnoreCase))
									{
										cellIndex = 0;
										c = "";
									}
									else
									{
										int d = lNumberFormats.IndexOf(xlsFormat);
										if (d == -1)
										{
											// A new format gets the next custom id (custom ids
											// start at 164, above the built-in ones).
											cellIndex = Math.Max(163u, numberingFormats.Elements<NumberingFormat>().Max(n => n.NumberFormatId?.Value ?? 0u)) + 1;
                                            NumberingFormat nf = new()
                                            {
                                                NumberFormatId = cellIndex,
                                                FormatCode = xlsFormat
                                            };
                                            numberingFormats.Append(nf);
											lNumberFormats.Add(xlsFormat);
										}
										else
											cellIndex = numberingFormats.Elements<NumberingFormat>().ElementAt(d).NumberFormatId?.Value ?? 0u;
									}
								}
								else
								{
									// With no format, the number-format id is inherited from the
									// cell, row or column format in the same order as fill and
									// font.
									if (c1?.StyleIndex != null)
										cellIndex = (uint)((cellFormats.ChildElements[(int)c1.StyleIndex.Value] as CellFormat)?.NumberFormatId ?? 0u);
									else
										if (row?.StyleIndex != null)
											cellIndex = (uint)((cellFormats.ChildElements[(int)row.StyleIndex.Value] as CellFormat)?.NumberFormatId ?? 0u);
										else
											if (c2?.Style != null)
												cellIndex = (uint)((cellFormats.ChildElements[(int)c2.Style.Value] as CellFormat)?.NumberFormatId ?? 0u);
											else
												isFormatDefaultStyle = true;
								}

								// When nothing was set or inherited, the cell keeps the existing
								// cell's or row's style index as is, or 0. Style 0 becomes the
								// bordered format when withBorder is set.
								if (isFillDefaultStyle && isFontDefaultStyle && isFormatDefaultStyle)
								{
									if (c1?.StyleIndex != null)
										cellIndex = c1.StyleIndex;
									else
										if (row?.StyleIndex != null)
											cellIndex = (uint)row.StyleIndex;
										else
											cellIndex = 0;

									if (withBorder && cellIndex == 0)
										cellIndex = envelopCfIndex;
								}
								else
								{
									// A format is reused only when fill, font, alignment, wrapping
									// and number-format id all match an earlier key; otherwise a
									// new one is appended. cellIndex then becomes its index.
									string sCellStyle = $"{fillIndex};{fontIndex};{pc.HorizontalAlign};{pc.VerticalAlign};{wrapText};{cellIndex}";
									int d = lCellFormats.IndexOf(sCellStyle);
									if (d == -1)
									{
                                        CellFormat cf = new()
                                        {
                                            Alignment = new Alignment
                                            {
                                                Horizontal = pc.HorizontalAlign == "center" ? HorizontalAlignmentValues.Center : pc.HorizontalAlign == "right" ? HorizontalAlignmentValues.Right : HorizontalAlignmentValues.Left,
                                                Vertical = pc.VerticalAlign == "center" ? VerticalAlignmentValues.Center : pc.VerticalAlign == "bottom" ? VerticalAlignmentValues.Bottom : VerticalAlignmentValues.Top,
                                                WrapText = wrapText
                                            },
                                            FillId = (uint)fillIndex,
                                            FontId = (uint)fontIndex,
                                            NumberFormatId = (uint)cellIndex,
                                            BorderId = borderEnveloppant,
                                            ApplyAlignment = true,
                                            ApplyBorder = true,
                                            ApplyFill = true,
                                            ApplyFont = true,
                                            ApplyNumberFormat = true
                                        };
                                        cellFormats.Append(cf);
										cellIndex = (uint)cellFormats.ChildElements.Count - 1;
										lCellFormats.Add(sCellStyle);
									}
									else
										cellIndex = (uint)d;
								}

								sb.Append($" s=\"{cellIndex}\">");

								// An empty value writes a styled cell with no value element, which
								// leaves the cell blank.
								if (c != "")
								{
									if (dataType == "inlineStr")
										sb.Append($"<x:is><x:t>{WebUtility.HtmlEncode(c)}</x:t></x:is>");
									else
										sb.Append($"<x:v>{WebUtility.HtmlEncode(c)}</x:v>");

									double cw = dColWidth.TryGetValue(colIndex, out double cValue) ? cValue : 0d;

									Font? cFont = fonts.ElementAt((int)fontIndex) as Font;

									// Width is estimated as length × font size × 0.08 and capped
									// at 50. For example, 20 characters at size 11 give 17.6.
									double tw = value.Length * (cFont?.FontSize?.Val ?? 11d) * 0.08;
									if (cw < tw)
										dColWidth[colIndex] = Math.Min(tw, 50d);
								}
								sb.Append("</x:c>");

								// Writing stops at endColumn; existing cells to the right are
								// copied after the loop.
								if (++colIndex > endColumn)
									break;
							}

							if (row != null)
								InsertCell(row, endColumn + 1, 99999, sb);

							rowIndex++;
							sb.Append("</x:row>");

							// Data rows past endRow are not written, even if the table has more.
							if (rowIndex > endRow)
								break;
						}


						// This is the first row after the data. When endCell reaches further down,
						// existing rows up to endRow are copied whole. With start row 3, ten rows
						// and a header, this starts at row 14.
						int nextRow = startRow + dt.Rows.Count + (withColumnHeader ? 1 : 0);
						while (nextRow <= endRow)
						{
							row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex != null && r.RowIndex == nextRow);
							if (row != null)
							{
								sb.Append("<x:row");
								AppendRowAttributes(row, sb);

								InsertCell(row, 0, 99999, sb);

								sb.Append("</x:row>");

							}
							nextRow++;
						}


						if (autoColumnWith)
						{
							Columns columns = new();
							foreach (KeyValuePair<int, double> kvp in dColWidth)
								columns.Append(new Column { Min = (uint)kvp.Key, Max = (uint)kvp.Key, Width = kvp.Value + 3d, BestFit = true });

							// The sheet's own column entries are kept, cut around the columns
							// sized here, so that no column is described twice.
							Columns? oldColumns = wsPart.Worksheet!.GetFirstChild<Columns>();
							foreach (Column oc in oldColumns?.Elements<Column>() ?? [])
							{
								uint from = oc.Min!;
								// An old entry is split around sized columns. For example, Min 1,
								// Max 10 with columns 3 and 5 sized gives keys 3, 5, 11, which
								// keep the parts 1–2, 4 and 6–10.
								foreach (uint k in dColWidth.Keys.Select(k => (uint)k).Where(k => k >= oc.Min! && k <= oc.Max!).Order().Append(oc.Max! + 1))
								{
									if (k > from)
									{
										Column part = (Column)oc.CloneNode(true);
										(part.Min, part.Max) = (from, k - 1);
										columns.Append(part);
									}
									from = k + 1;
								}
							}

							if (columns.ChildElements.Count > 0)
							{
								oldColumns?.Remove();
								// The column entries are sorted by Min and placed before
								// SheetData, where the schema expects them.
								wsPart.Worksheet!.InsertBefore(new Columns(columns.Elements<Column>().OrderBy(c => c.Min!.Value).Select(c => c.CloneNode(true))), sheetData);
							}
						}

						// Rows below the range are appended last, so the rebuilt rows stay in row
						// order.
						foreach (DocumentFormat.OpenXml.Spreadsheet.Row r in sheetData.Elements<Row>().Where(r => r.RowIndex != null && r.RowIndex > endRow))
                            sb.Append(r.OuterXml);

                        sheetData.InnerXml = sb.ToString();
                        wsPart.Worksheet!.Save();
                    }
                }
                Workbook wb = wbPart.Workbook!;

                // These flags make the spreadsheet recalculate all formulas when the file is
                // opened.
                CalculationProperties cp = new()
                {
                    ForceFullCalculation = true,
                    FullCalculationOnLoad = true
                };
                wb.CalculationProperties = cp;

                wbPart.Workbook.Save();

                General.MessageView("Export terminé en " + General.GetDifTimeSecond(t0, DateTime.Now), "");
			}
		}

		// Writes the existing row's attributes, then closes the opening row tag.
		static void AppendRowAttributes(Row row, StringBuilder sb)
		{
			// The existing row is parsed from its XML, so all its attributes, including r, are
			// written again as they were.
			System.Xml.XmlElement? xe = General.GetXmlElementFromString(row.OuterXml);
			if (xe != null)
				for (int i = 0; i < xe.Attributes.Count; i++)
					sb.Append($" {xe.Attributes[i].Name}=\"{xe.Attributes[i].Value}\"");
			sb.Append('>');
		}

		/// <summary>
		/// Copies verbatim each existing cell whose column, parsed from its reference, lies in the
		/// inclusive range startColumn to endColumn.
		/// </summary>
		static void InsertCell(Row row, int startColumn, int endColumn, StringBuilder sb)
        {
            foreach (Cell cell in row.Elements<Cell>())
            {
                (int r, int c) = GetRowColumnFromCell($"{cell.CellReference}");
                if (r > 0 && c >= startColumn && c <= endColumn)
                    sb.Append(cell.OuterXml);
            }
        }

        const uint pageSizeA4 = 9;

        /// <summary>
        /// Sets the print area and optional repeated title rows as sheet-local defined names. It
        /// also sets margins, landscape orientation and fit to one page wide on A4, then saves the
        /// workbook.
        /// </summary>
        public static void AdjustPrint(string xlsFile, string sheetName, string printArea, string printTitleRow)
        {
            using var spreadsheet = SpreadsheetDocument.Open(xlsFile, true);

            if (spreadsheet.WorkbookPart == null)
                return;

            WorksheetPart wsPart = GetWorksheetPartByName(spreadsheet.WorkbookPart, sheetName);
            if (wsPart == null)
                return;

            DefinedNames definedNames = spreadsheet.WorkbookPart.Workbook.DefinedNames ?? new();

            // The names belong to the sheet (its position in the workbook); a name other than
            // letters, digits, '_' and '.' is quoted. A new call replaces the sheet's names.
            List<Sheet> sheets = [.. spreadsheet.WorkbookPart.Workbook.Descendants<Sheet>()];
            // localSheetId is the zero-based position of the sheet in the Sheets list, found by
            // the relationship id of its part.
            uint localSheetId = (uint)sheets.FindIndex(s => s.Id?.Value == spreadsheet.WorkbookPart.GetIdOfPart(wsPart));
            sheetName = sheets[(int)localSheetId].Name!;
            // For example, "Q1 Data" becomes "'Q1 Data'", a name starting with a digit is quoted,
            // and "Data's" becomes "'Data''s'".
            if (!sheetName.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.') || char.IsDigit(sheetName[0]))
                sheetName = $"'{sheetName.Replace("'", "''")}'";
            // The list is copied before removal so that the enumeration is not changed while
            // iterating. Existing print titles are removed only when new ones are given.
            foreach (DefinedName dn in definedNames.Elements<DefinedName>().Where(n => n.LocalSheetId?.Value == localSheetId && (n.Name == "_xlnm.Print_Area" || (printTitleRow != "" && n.Name == "_xlnm.Print_Titles"))).ToList())
                dn.Remove();

            // Zone d'impression
            DefinedName printAreaDefinedName = new()
            {
                Name = "_xlnm.Print_Area",
                LocalSheetId = localSheetId,
                Text = $"{sheetName}!{printArea}"
            };
            definedNames.AppendChild(printAreaDefinedName);

            // Titres à répéter en haut de chaque page
            if (printTitleRow != "")
            {
                DefinedName printTitlesDefinedName = new()
                {
                    Name = "_xlnm.Print_Titles",
                    LocalSheetId = localSheetId,
                    Text = $"{sheetName}!{printTitleRow}"
                };
                definedNames.AppendChild(printTitlesDefinedName);
            }
            // Assigning the collection attaches it when the workbook had none.
            spreadsheet.WorkbookPart.Workbook.DefinedNames = definedNames;

            Worksheet? worksheet = wsPart.Worksheet;
            if (worksheet == null)
                return;

            // Marges d'impression
            PageMargins pageMargins = new()
            {
                Left = 0.7,
                Right = 0.7,
                Top = 0.75,
                Bottom = 0.75,
                Header = 0.3,
                Footer = 0.3
            };
            // Each element replaces the sheet's own and takes its place in the schema order.
            worksheet.AddChild(pageMargins);

            // Échelle, orientation et position de la feuille
            PageSetup pageSetup = new()
            {
                Orientation = OrientationValues.Landscape,
                FitToWidth = 1,
                FitToHeight = 0,
                PaperSize = pageSizeA4
            };
            // FitToHeight 0 leaves the page count in height unlimited.
            worksheet.AddChild(pageSetup);
            // FitToWidth only applies when the sheet is set to fit to page.
            worksheet.SheetProperties ??= new SheetProperties();
            (worksheet.SheetProperties.PageSetupProperties ??= new PageSetupProperties()).FitToPage = true;

            spreadsheet.WorkbookPart.Workbook.Save();
        }

        /// <summary>
        /// Builds a minimal workbook with one sheet named "Sheet1", an empty SheetData and a
        /// stylesheet. The worksheet part must exist before the Sheet, since the Sheet's Id is its
        /// relationship id.
        /// </summary>
        static WorkbookPart CreateWorkBook(SpreadsheetDocument xls)
        {
            WorkbookPart workbookPart = xls.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());

            WorkbookStylesPart stylePart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylePart.Stylesheet = CreateStylesheet();
            stylePart.Stylesheet.Save();

            Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
            Sheet sheet = new()
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = "Sheet1"
            };
            sheets.Append(sheet);

            return workbookPart;
        }

        /// <summary>
        /// Turns a .NET-style numeric format into an Excel code. For example, "" gives "#,0.00",
        /// "N2" gives "#,#0.00", and "C0" gives "#,#0€". Any "p" format gives "#,#0.00%", and "n*"
        /// gives "#,0.######".
        /// </summary>
        static string XlsFormat(string format)
        {
            if (format == null || format == "")
                return "#,0.00";

            List<char> formats = ['p', 'c', 'n'];

            // The whole format is lowercased, including any literal text copied below.
            format = format.ToLower();


            if (format == "n*")
                return "#,0.######";

            char cFormat = format[0];
            string sFormat = "";
            if (cFormat == 'p')
                format = "p2";


            if (formats.Contains(cFormat))
            {
                int nbDec;
                // A failed parse leaves nbDec at 0, so "n" alone gives "#,#0".
                int.TryParse(format.Substring(1, format.Length - 1), out nbDec);

                sFormat = "#,#0";
                if (nbDec > 0)
                    sFormat = sFormat + "." + new string('0', nbDec);

                if (cFormat == 'p')
                    sFormat = sFormat + "%";
                else
                    if (cFormat == 'c')
                    sFormat = sFormat + "€";
            }
            else
            {
                // For example, "0.0 kg" becomes "#,##0.0 kg". The loop then keeps "#,##0.0" and
                // quotes the rest, giving #,##0.0" kg".
                if (format.StartsWith("0."))
                    format = "#,##0" + format.Substring(1, format.Length - 1);

                List<char> l = ['0', '.', ',', '#'];

                for (int i = 0; i < format.Length; i++)
                {
                    if (l.Contains(format[i]))
                        sFormat = sFormat + format[i];
                    else
                    {
                        sFormat = sFormat + "\"" + format.Substring(i, format.Length - i) + "\"";
                        break;
                    }
                }
            }

            if (sFormat == "")
                sFormat = "#,#.00";

            return sFormat;
        }

        /// <summary>
        /// Each UTF-16 unit is tested alone, so control characters and surrogate halves are
        /// dropped. This means characters outside the basic plane are removed as well.
        /// </summary>
        public static string SanitizeXmlString(string s)
        {
            if (s == "")
                return s;

            StringBuilder sb = new(s.Length);
            foreach (char ch in s)
            {
                if (XmlConvert.IsXmlChar(ch))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Builds a stylesheet with one font, two empty fills, one empty border and one empty cell
        /// format. These fill index 0 of each list, which the default style refers to.
        /// </summary>
        static Stylesheet CreateStylesheet()
        {
            Stylesheet stylesheet = new();
            Fonts fonts = new(new Font(new FontSize() { Val = 11 }, new Color { Rgb = "000000" }, new FontName { Val = "Calibri" }));
            Fills fills = new(new Fill(new PatternFill() { PatternType = PatternValues.None }));
            fills.Append(new Fill(new PatternFill() { PatternType = PatternValues.None }));
            Borders borders = new(new Border());
            CellFormats cellFormats = new(new CellFormat());

            stylesheet.Append(fonts);
            stylesheet.Append(fills);
            stylesheet.Append(borders);
            stylesheet.Append(cellFormats);

            return stylesheet;
        }
        private static WorksheetPart GetWorksheetPartByName(WorkbookPart wbp, string sheetName)
        {
            // An unknown name falls back to the first sheet; null is returned when there is no
            // sheet or the sheet has no Id.
            Sheet? sheet = wbp.Workbook.Descendants<Sheet>()?.FirstOrDefault(s => (string)s.Name! == sheetName) ?? wbp.Workbook.Descendants<Sheet>()?.FirstOrDefault();
            if (sheet == null)
                return null!;

            if (sheet.Id == null)
                return null!;

            return (WorksheetPart)wbp.GetPartById($"{sheet.Id}");
        }

        /// <summary>
        /// Letters and digits are taken wherever they occur, so "$B$3" also gives (3, 2). The
        /// letters are read as base-26 digits: "AA10" gives column 1×26+1=27. Any failure, such as
        /// a reference without digits, returns (1, 1).
        /// </summary>
        internal static (int rowIndex, int columnIndex) GetRowColumnFromCell(string cellReference)
        {
            try
            {
                // Extraction des lettres et des chiffres de la référence de la cellule
                string columnPart = new([.. cellReference.Where(c => char.IsLetter(c))]);
                string rowPart = new([.. cellReference.Where(c => char.IsDigit(c))]);

                // Conversion des lettres de la colonne en index (A = 1)
                int columnIndex = 0;
                int multiplier = 1;
                foreach (char c in columnPart.Reverse())
                {
                    columnIndex += ((c - 'A') + 1) * multiplier;
                    multiplier *= 26;
                }

                // Conversion du numéro de la ligne
                int rowIndex = int.Parse(rowPart);

                return (rowIndex, columnIndex);
            }
            catch { return (1, 1); }
        }

        /// <summary>
        /// Builds the letters by repeated division with A as 1. For example, 28 becomes 27, giving
        /// 'B' and then 1, which gives 'A', so the result is "AB". withDollar gives "$AB$5" for row
        /// 5.
        /// </summary>
        public static string GetCellRef(int columnIndex, int rowIndex, bool withDollar = false)
        {
            string columnName = "";
            while (columnIndex > 0)
            {
                // Soustraire 1 pour gérer les colonnes A, B, C, etc.
                // Modulo 26 pour obtenir l'index de la lettre
                // Convertir le chiffre restant en lettre (A, B, C, ...)
                columnIndex--; // Ajuster pour 0-based (A = 0, B = 1, ...)
                char letter = (char)('A' + columnIndex % 26);
                columnName = letter + columnName; // Ajouter la lettre au début
                columnIndex /= 26; // Réduire l'index
            }

            return $"{(withDollar ? "$" : "")}{columnName}{(withDollar ? "$" : "")}{rowIndex}";
        }

        /// <summary>
        /// Checks run in order: a null column gives "str", numeric gives "n", DateTime gives "d",
        /// bool gives "b", a value with a line feed gives "inlineStr", and anything else "str".
        /// </summary>
        static string GetXlsStringDataType(DataColumn dc, string value)
        {
			if (dc == null)
				return "str";
			else
				if (General.ColumnIsNumeric(dc))
					return "n";
				else
					if (dc.DataType == typeof(DateTime))
					return "d";
				else
					if (dc.DataType == typeof(bool))
					return "b";
				else
					if (value.Contains('\n'))
					return "inlineStr";
				else
					return "str";
		}
	}
}
