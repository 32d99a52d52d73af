/*
 * Builds new tagged PDFs with French language and document info, optionally with a PDF/A-3 XMP
 * packet, merges existing PDFs into them, embeds attachments, and prints PDFs by turning each page
 * into a bitmap. Merging writes into the fixed temporary file through a PdfMerger on a document
 * from GetNewPDF. Only after that document is closed is the temporary file copied over the target.
 * MergePDFsAndAttachFiles splits the target into a before part and an after part around insertAt,
 * using two more temporary files, so other documents can go in between. Printing renders pages
 * with Docnet and hands the bitmaps to a PrintDocument that uses them up one page at a time.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using Docnet.Core;
using Docnet.Core.Models;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Filespec;
using iText.Kernel.Utils;
using iText.Kernel.XMP;

namespace PridaRen.PolyReport
{
	public static class PDF
	{
		/// <summary>
		/// These are fixed scratch paths relative to the current working directory, so the .\Temp
		/// folder must exist before any write or copy to them can succeed.
		/// </summary>
		private const string tmpfile = @".\Temp\Temp.pdf";
		private const string tmpfilebefore = @".\Temp\Tempbefore.pdf";
		private const string tmpfileafter = @".\Temp\Tempafter.pdf";
		/// <summary>
		/// Opens a writer on filename and returns the document still open, so the caller must close
		/// it for the file to be complete. It marks the document tagged, sets the language to fr-FR
		/// and tells viewers to show the title instead of the file name. An empty creator falls
		/// back to the default string in the info dictionary, but the XMP packet receives creator
		/// as passed.
		/// </summary>
		public static PdfDocument? GetNewPDF(string filename, bool pdfa = false, string title = "Nouveau Document", string author = "Velbetor Informatique", string subject = "", string keywords = "", string creator = "")
		{
			PdfDocument pdf = new(new PdfWriter(filename));
			pdf.SetTagged();
			pdf.GetCatalog().SetLang(new PdfString("fr-FR"));
			pdf.GetCatalog().SetViewerPreferences(new PdfViewerPreferences().SetDisplayDocTitle(true));
			var pdfInfo = pdf.GetDocumentInfo();
			pdfInfo.SetTitle(title);
			pdfInfo.SetAuthor(author);
			pdfInfo.SetSubject(subject);
			pdfInfo.SetKeywords(keywords);
			pdfInfo.SetCreator(creator == "" ? "Velbetor Informatique" : creator); //Pour le pdf/a
			pdfInfo.SetProducer("Velbetor Informatique");
			// With pdfa set, the document's metadata is replaced by an XMP packet. The packet
			// declares PDF/A part 3 conformance B, plus a Factur-X extension schema and its
			// properties, and the braced placeholders are filled below.
			if (pdfa)
			{
				string value = """
					<?xpacket begin="\ufeff" id="W5M0MpCehiHzreSzNTczkc9d"?><x:xmpmeta xmlns:x="adobe:ns:meta/">
					  <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
					    <rdf:Description xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/" rdf:about="">
					      <pdfaid:part>3</pdfaid:part>
					      <pdfaid:conformance>B</pdfaid:conformance>
					    </rdf:Description>
					    <rdf:Description xmlns:dc="http://purl.org/dc/elements/1.1/" rdf:about="">
					      <dc:title>
					        <rdf:Alt>
					          <rdf:li xml:lang="x-default">{SUBJECT}</rdf:li>
					        </rdf:Alt>
					      </dc:title>
					      <dc:creator>
					        <rdf:Seq>
					          <rdf:li>{AUTHOR}</rdf:li>
					        </rdf:Seq>
					      </dc:creator>
					      <dc:description>
					        <rdf:Alt>
					          <rdf:li xml:lang="x-default">{SUBJECT}</rdf:li>
					        </rdf:Alt>
					      </dc:description>
					    </rdf:Description>
					    <rdf:Description xmlns:pdf="http://ns.adobe.com/pdf/1.3/" rdf:about="">
					      <pdf:Producer>{CREATOR}</pdf:Producer>
					    </rdf:Description>
					    <rdf:Description xmlns:xmp="http://ns.adobe.com/xap/1.0/" rdf:about="">
					      <xmp:CreatorTool>Sequoia by Velbetor Informatique</xmp:CreatorTool>
					      <xmp:CreateDate>{CREATE_DATE}</xmp:CreateDate>
					      <xmp:ModifyDate>{MODIFIED_DATE}</xmp:ModifyDate>
					    </rdf:Description>
					    <rdf:Description xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/" xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#" rdf:about="">
					      <pdfaExtension:schemas>
					        <rdf:Bag>
					          <rdf:li rdf:parseType="Resource">
					            <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
					            <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
					            <pdfaSchema:prefix>fx</pdfaSchema:prefix>
					            <pdfaSchema:property>
					              <rdf:Seq>
					                <rdf:li rdf:parseType="Resource">
					                  <pdfaProperty:name>DocumentFileName</pdfaProperty:name>
					                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
					                  <pdfaProperty:category>external</pdfaProperty:category>
					                  <pdfaProperty:description>factur-x.xml</pdfaProperty:description>
					                </rdf:li>
					                <rdf:li rdf:parseType="Resource">
					                  <pdfaProperty:name>DocumentType</pdfaProperty:name>
					                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
					                  <pdfaProperty:category>external</pdfaProperty:category>
					                  <pdfaProperty:description>INVOICE</pdfaProperty:description>
					                </rdf:li>
					                <rdf:li rdf:parseType="Resource">
					                  <pdfaProperty:name>Version</pdfaProperty:name>
					                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
					                  <pdfaProperty:category>external</pdfaProperty:category>
					                  <pdfaProperty:description>The actual version of the Factur-X XML schema</pdfaProperty:description>
					                </rdf:li>
					                <rdf:li rdf:parseType="Resource">
					                  <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>
					                  <pdfaProperty:valueType>Text</pdfaProperty:valueType>
					                  <pdfaProperty:category>external</pdfaProperty:category>
					                  <pdfaProperty:description>The conformance level of the embedded Factur-X data</pdfaProperty:description>
					                </rdf:li>
					              </rdf:Seq>
					            </pdfaSchema:property>
					          </rdf:li>
					        </rdf:Bag>
					      </pdfaExtension:schemas>
					    </rdf:Description>
					    <rdf:Description xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" rdf:about="">
					      <fx:DocumentType>INVOICE</fx:DocumentType>
					      <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
					      <fx:Version>1.0</fx:Version>
					      <fx:ConformanceLevel>EXTENDED</fx:ConformanceLevel>
					    </rdf:Description>
					  </rdf:RDF>
					</x:xmpmeta>
					<?xpacket end="w"?>
					""";
				// Placeholders are replaced with XML-escaped text, so a subject or author containing
				// < or & stays readable in the packet.
				value = value.Replace("{SUBJECT}", System.Security.SecurityElement.Escape(subject));
				value = value.Replace("{AUTHOR}", System.Security.SecurityElement.Escape(author));
				value = value.Replace("{CREATOR}", System.Security.SecurityElement.Escape(creator));
				// Both dates are the current local time with its UTC offset appended, such as
				// +02:00.
				value = value.Replace("{CREATE_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
				value = value.Replace("{MODIFIED_DATE}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
				// The filled packet is parsed from its UTF-8 bytes into an XMP object before it is
				// attached to the document.
				byte[] buffer = System.Text.Encoding.UTF8.GetBytes(value);
				XMPMeta xMPMeta = XMPMetaFactory.ParseFromBuffer(buffer);
				pdf.SetXmpMetadata(xMPMeta);

			}
			return pdf;
		}

		/// <summary>
		/// Rebuilds filename in place and returns true on success. With insertAt -1, the original
		/// comes first and the documents follow. With 0, the documents come first and the whole
		/// original follows. With n &gt; 0, the first n pages come, then the documents, then the
		/// remaining pages. Attachments are embedded last. Any exception is logged and gives false,
		/// and filename is only written by the final copy.
		/// </summary>
		public static bool MergePDFsAndAttachFiles(string filename, bool pdfa, string title, string author, string subject, string keywords, string creator, string[]? mergeDocuments, string[]? attachFiles, int insertAt)
		{
			try
			{
				using var Pdf = GetNewPDF(tmpfile, pdfa, title, author, subject, keywords, creator);
				// A single merger on the new document collects the parts, so pages appear in the
				// order the parts are merged.
				PdfMerger pdfMerger = new PdfMerger(Pdf);
				//Merge des PDF
				if (mergeDocuments != null)
				{
					PdfDocument? pdfdoc;
					PdfDocument pdfdoc2;
					bool allremoved = false;

					if (insertAt != -1)
					{
						// insertAt 0 has no before part, so the documents are merged at once.
						// mergeDocuments is then set to null so they are not merged a second time
						// below.
						if (insertAt == 0)
						{
							foreach (string thispdf in mergeDocuments)
								MergeOneFile(thispdf, pdfMerger);
							mergeDocuments = null;
						}
						else
						{
							// The before part is filename reduced to its first insertAt pages and
							// written to tmpfilebefore. For example, 5 pages with insertAt 2 keeps
							// pages 1 and 2, and a file with fewer pages is kept whole.
							File.Copy(filename, tmpfilebefore, true);
							pdfdoc = new(new PdfReader(filename), new PdfWriter(tmpfilebefore));
							#region before
							while (pdfdoc.GetNumberOfPages() > insertAt)
							{
								pdfdoc.RemovePage(pdfdoc.GetNumberOfPages());
							}

							pdfdoc.Close();
							MergeOneFile(tmpfilebefore, pdfMerger);
							#endregion
						}

						// The after part is read from filename in the same way and written to
						// tmpfileafter.
						File.Copy(filename, tmpfileafter, true);
						pdfdoc2 = new(new PdfReader(filename), new PdfWriter(tmpfileafter));
						// Removes the first insertAt pages, or all of them if filename has fewer;
						// for a 5-page file with insertAt 2, pages 3 to 5 remain.
						for (int i = 1; i <= insertAt && pdfdoc2.GetNumberOfPages() > 0; i++)
							pdfdoc2.RemovePage(1);
						// When no pages are left, the after part is skipped rather than merged.
						allremoved = pdfdoc2.GetNumberOfPages() == 0;
						pdfdoc2.Close();
					}
					else
						MergePDFFiles(Pdf, [filename]);


					// Documents are still pending here only for insertAt -1 and n > 0. With -1
					// they follow the whole original, and with n they come between the two parts.
					if (mergeDocuments != null)
						MergePDFFiles(Pdf, mergeDocuments);

					//La partie after
					if (insertAt != -1 && !allremoved)
						MergeOneFile(tmpfileafter, pdfMerger);
				}
				else
				{
					// With no documents to merge, the original is still rebuilt, so the new
					// metadata and any attachments apply to it.
					MergePDFFiles(Pdf, [filename]);
				}
				//Ajout des fichiers joints
				if (attachFiles != null)
					AttachFilesToPDF(Pdf, attachFiles);
				// Closing is what finishes writing the temporary file, so it has to happen before
				// the copy over filename.
				Pdf.Close();
				File.Copy(tmpfile, filename, true);
				return true;
			}
			catch (Exception ex)
			{
				// The error is only logged under this label, and the caller sees false.
				General.WriteErrorToFile(ex.Message, "Complete PDF");
				return false;
			}

		}

		/// <summary>
		/// Rebuilds filename with default metadata: the original comes first, then each document in
		/// order, and the result is copied back. Errors from creating, closing or copying the
		/// document are not caught here.
		/// </summary>
		public static void MergePDFFiles(string filename, string[] documents)
		{
			var pdf = GetNewPDF(tmpfile);

			//Ajout du fichier PDF principal
			var merge = new PdfMerger(pdf);
			MergeOneFile(filename, merge);
			MergePDFFiles(pdf, documents);
			pdf.Close();
			File.Copy(tmpfile, filename, true);
		}
		/// <summary>
		/// Appends each document through a new merger on pdf, and a null array does nothing. An
		/// exception ends the loop quietly and keeps the documents merged so far.
		/// </summary>
		private static void MergePDFFiles(PdfDocument pdf, string[] documents)
		{
			//Merge des PDF
			if (documents != null)
			{
				try
				{
					var merge = new PdfMerger(pdf);
					foreach (string thispdf in documents)
					{
						MergeOneFile(thispdf, merge);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Appends every page of filename. A missing file or one with no pages adds nothing. Read
		/// or merge errors are logged and skipped, so the remaining parts are still merged.
		/// </summary>
		private static void MergeOneFile(string filename, PdfMerger merge)
		{
			if (File.Exists(filename))
			{
				try
				{
					using PdfDocument pdfADD = new(new PdfReader(filename));
					if (pdfADD.GetNumberOfPages() > 0)
						merge.Merge(pdfADD, 1, pdfADD.GetNumberOfPages());
					pdfADD.Close();
				}
				catch (Exception ex)
				{
					General.WriteErrorToFile(ex.Message, "MergeOneFile");
				}
			}
		}

		/// <summary>
		/// Embeds each file under its own file name as a text/xml embedded file with the current
		/// modification date and the Data relationship. Each one is registered among the document's
		/// embedded files and listed in the catalog's AF array. ReadAllBytes throws for a missing
		/// file, and that exception reaches the caller.
		/// </summary>
		private static void AttachFilesToPDF(PdfDocument pdf, string[] attachFiles)
		{
			if (attachFiles != null)
			{
				string name;
				PdfArray array = new();
				foreach (string file in attachFiles)
				{
					name = Path.GetFileName(file);
					PdfDictionary param = new();
					param.Put(PdfName.ModDate, new PdfDate().GetPdfObject());
					PdfFileSpec fileSpec = PdfFileSpec.CreateEmbeddedFileSpec(pdf, File.ReadAllBytes(file), name, name, new PdfName("text/xml"), param, PdfName.Data);
					pdf.AddFileAttachment(name, fileSpec);
					array.Add(fileSpec.GetPdfObject().GetIndirectReference());
					// AF is put again on every pass with the attachments so far, so the catalog's AF
					// array lists them all.
					pdf.GetCatalog().Put(new PdfName("AF"), array);
				}
			}

		}
		#region Print
		public static void PrintPdf(string filename, string printerName)
		{
			// An empty printerName selects the default printer of a new PrinterSettings.
			if (printerName == "") printerName = new PrinterSettings().PrinterName;


			//Dimension du fichier pdf
			using PdfDocument pdfDoc = new(new PdfReader(filename));

			float w = pdfDoc.GetPage(1).GetPageSize().GetWidth();
			float h = pdfDoc.GetPage(1).GetPageSize().GetHeight();
			// Every page is rendered at the first page's size, with width and height swapped if
			// needed so that width is the smaller. For example, 842 by 595 becomes 595 wide by 842
			// high.
			if (w > h)
			{ //Affiche en paysage
				float ww = h;
				h = w;
				w = ww;
			}


			//Convertir les pages du pdf en Bitmap pour l'impression
			List<System.Drawing.Bitmap> bitmaps = [];
			// Docnet takes zero-based page indexes, and a page that yields no bitmap is left out
			// of the print.
			for (int i = 0; i < pdfDoc.GetNumberOfPages(); i++)
			{
				var bmp = GetBitmapFromPdf(filename, i, (int)w, (int)h);
				if (bmp != null)
					bitmaps.Add(bmp);
			}

			PrintImage(bitmaps, printerName);
		}
		private static void PrintImage(List<System.Drawing.Bitmap> bmps, string printerName)
		{

			//Impression des images avec l'imprimante
			PrintDocument pd = new() { PrinterSettings = new PrinterSettings() { PrinterName = printerName } };
			// Each call prints the first remaining bitmap, disposes and removes it, so pages come
			// out in order and the list ends up empty.
			pd.PrintPage += (object sender, PrintPageEventArgs e) =>
			{
				// Each bitmap is drawn from the top-left corner at its own size, without being
				// fitted to the page.
				e.Graphics?.DrawImage(bmps[0], 0, 0);
				bmps[0].Dispose();
				bmps.RemoveAt(0);
				e.HasMorePages = bmps.Count > 0;
			};

			try
			{
				pd.Print();
			}
			catch (Exception ex)
			{
				// A print failure is shown to the user in a message rather than thrown.
				General.MessageView("Erreur d'impression" + "\n" + ex.Message, "", 0, General.TypeMessage.Error);
			}
			// This disposes any bitmaps that were not printed, for example after an error part way
			// through.
			bmps.ForEach(b => b.Dispose());
		}

		/// <summary>
		/// Renders one zero-based page through Docnet into a 32-bit ARGB bitmap. The requested
		/// width and height are first multiplied by Mul, so a width of 100 becomes 134.
		/// </summary>
		private static System.Drawing.Bitmap? GetBitmapFromPdf(string fileName, int pageNumber, int width, int height)
		{
			float Mul = 1.3445379f;
			width = (int)(width * Mul);
			height = (int)(height * Mul);

			using var reader = DocLib.Instance.GetDocReader(fileName, new PageDimensions(width, height));
			using var pageReader = reader.GetPageReader(pageNumber);
			var rawBytes = pageReader.GetImage();
			using System.Drawing.Bitmap bmp = new(pageReader.GetPageWidth(), pageReader.GetPageHeight(), PixelFormat.Format32bppArgb);
			var bmpData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);

			// The raw image bytes are copied byte for byte into the locked pixel memory. Their
			// length and row layout must therefore match 4 bytes per pixel at the rendered page
			// size.
			System.Runtime.InteropServices.Marshal.Copy(rawBytes, 0, bmpData.Scan0, rawBytes.Length);
			bmp.UnlockBits(bmpData);
			// A copy is returned because bmp is disposed when the method ends.
			return new System.Drawing.Bitmap(bmp);
		}
		#endregion
	}

}
