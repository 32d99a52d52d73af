/*
 * Parses an RTF string into font and color tables and a flat list of RtfElement entries, then
 * renders that list as HTML or plain text. Each element pairs the control words gathered in Config
 * with the text that follows them. The constructor reads both tables from the whole string with
 * balanced-brace regexes, then tokenises only from the first \pard onward. Tokenising rewrites
 * escapes, tabs and paragraph marks into marker characters, walks the string one character at a
 * time, then folds picture groups and hyperlink fields into single elements and decodes hex
 * escapes. GetHtml replays the elements with a stack of formatting states.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PridaRen.PolyReport
{
	/// <summary>
	/// Class de parsing du RTF Sequoia
	/// </summary>
	public partial class PolyRTF
	{
		public string RTF;
		/// <summary>
		/// These marker strings replace RTF sequences before tokenising so each can be caught as
		/// one character. The leading space of RtfSepSpecialCar ends any control word in progress,
		/// so an escaped hex code lands in the text.
		/// </summary>
		private const string RtfSepLine = "Щ";
		private const string RtfSepSpecialCar = " ж";
		private const string RtfSepTab = "Ђ";
		private const char RtfSepParagraph = 'Ъ';
		private const char RtfSepParagraphD = 'ϗ';


		public List<string> Fonts;
		public List<string> Colors;
		public List<RtfElement> Elts;

		#region Init

		/// <summary>
		/// rtf must contain \pard; otherwise IndexOf returns -1 and the range throws.
		/// </summary>
		public PolyRTF(string rtf)
		{
			RTF = rtf;
			Fonts = ExtractFonts(rtf);
			Colors = ExtractColors(rtf);
			Elts = GetRTFElements(rtf[rtf.IndexOf(@"\pard")..]);
		}
		#endregion

		public string GetHtml()
		{
			StringBuilder ret = new("<p>");
			// Mise en forme courante (police, taille en demi-points, couleur, gras, italique, souligné) : copiée sur "{", rétablie sur "}"
			List<(string f, int fs, string cf, bool b, bool i, bool ul)> st = [("", 0, "", false, false, false)];
			string link = "";
			foreach (RtfElement el in Elts)
			{
				switch (el.Config)
				{
					case "par": ret.Append("</p><p>"); continue;
					case "{": st.Add(st[^1]); continue;
					// The base state is never popped, so an extra } leaves the default formatting
					// in place.
					case "}": if (st.Count > 1) st.RemoveAt(st.Count - 1); continue;
					// The hyperlink target applies only to the next non-empty text run, because
					// link is cleared once that run is written.
					case "hyperlink": link = el.Text; continue;
				}
				// Picture elements hold image hex data in Text and are skipped.
				if (el.Config.StartsWith(@"\pict")) continue;
				var s = st[^1];
				// Control words update the current state. For example, \f1\fs24\b gives Fonts[1],
				// 12pt and bold. fs is tested before f so that fs24 is not read as a font index.
				// An index past a table is ignored, and cf0 clears the color.
				foreach (string c in el.Config.Split('\\'))
				{
					if (c.StartsWith("fs") && int.TryParse(c[2..], out int n)) s.fs = n;
					else if (c.StartsWith('f') && int.TryParse(c[1..], out n) && n < Fonts.Count) s.f = Fonts[n];
					else if (c.StartsWith("cf") && int.TryParse(c[2..], out n) && n < Colors.Count) s.cf = n == 0 ? "" : Colors[n];
					else if (c is "b" or "b0") s.b = c == "b";
					else if (c is "i" or "i0") s.i = c == "i";
					else if (c is "ul" or "ul0" or "ulnone") s.ul = c == "ul";
				}
				// s is a copy of the tuple, so it has to be written back for the change to reach
				// the stack.
				st[^1] = s;
				string text = XmlUtilities.GetEscapeXml(el.Text.Replace("\n", ""));
				if (text == "") continue;
				// Font size is counted in half-points, so fs 23 gives 11.5pt and fs 24 gives
				// 12.0pt.
				string style = (s.f != "" ? $"font-family:{s.f};" : "") + (s.fs > 0 ? $"font-size:{s.fs / 2}.{s.fs % 2 * 5}pt;" : "") + (s.cf != "" ? $"color:rgb({s.cf});" : "")
					+ (s.b ? "font-weight:bold;" : "") + (s.i ? "font-style:italic;" : "") + (s.ul ? "text-decoration:underline;" : "");
				if (style != "") text = $"<span style=\"{style}\">{text}</span>";
				if (link != "") text = $"<a href=\"{XmlUtilities.GetEscapeXml(link)}\">{text}</a>";
				link = "";
				ret.Append(text);
			}
			return ret.Append("</p>").ToString().Replace("<p></p>", "");
		}
		public string GetText()
		{
			// Concatenates element text in order, with par elements adding nothing. Line breaks
			// come only from the newline that the separator case appends to text.
			StringBuilder ret = new();
			foreach (RtfElement el in Elts)
			{
				if (el.Config == "par")
					ret.Append("");
				else
					ret.Append(el.Text);
			}
			return ret.ToString();
		}

		#region Parse
		/// <summary>
		/// Récuparation des polices dans le entête RTF
		/// </summary>
		/// <param name="rtf"></param>
		/// <returns></returns>
		private static List<string> ExtractFonts(string rtf)
		{
			List<string> fonts = [];
			string fonttbl;
			// Takes the whole \fonttbl group, then each innermost {…} entry in it. The font name
			// is the text after the first space that follows the last backslash, without ; or },
			// so {\f0\fswiss Arial;} gives Arial.
			var match = Rg_03().Match(rtf);
			if (match.Success)
			{
				foreach (System.Text.RegularExpressions.Match mat in Rg_01().Matches(match.Groups[0].Value).Cast<System.Text.RegularExpressions.Match>())
				{
					fonttbl = mat.Value;
					fonttbl = fonttbl[fonttbl.LastIndexOf('\\')..];
					fonts.Add(fonttbl[fonttbl.IndexOf(' ')..].Trim().Replace(";", "").Replace("}", ""));
				}
			}
			return fonts;
		}
		/// <summary>
		/// Récuparation des couleurs dans le entête RTF
		/// </summary>
		/// <param name="rtf"></param>
		/// <returns></returns>
		private static List<string> ExtractColors(string rtf)
		{
			// Index 0 is seeded with black, and the table's first entry, which does not start with
			// \red, is skipped. This keeps list positions equal to the \cfN numbers.
			// \red255\green0\blue0 becomes 255,0,0.
			var colors = new List<string>(1) { "0,0,0" };
			Match match = Rg_04().Match(rtf);
			if (match.Success)
			{
				foreach (string color in match.Value.Split(@";"))
					if (color.StartsWith(@"\red", StringComparison.CurrentCultureIgnoreCase))
						colors.Add(color.Replace(@"\red", "").Replace(@"\green", @",").Replace(@"\blue", @","));
			}
			return colors;
		}

		/// <summary>
		/// Extraction des éléments RTf
		/// </summary>
		/// <param name="rtf"></param>
		/// <returns></returns>
		private static List<RtfElement> GetRTFElements(string rtf)
		{
			List<RtfElement> lst = [];
			bool NextIsConfig = false;
			// Everything from the last } onward is dropped, which also removes the closing brace
			// of the whole document.
			int in_rtf = rtf.LastIndexOf('}');
			if (in_rtf > -1)
				rtf = rtf[..in_rtf];

			//Remplacements spéciaux
			rtf = rtf.Replace(@"\'", RtfSepSpecialCar).Replace(@"\tab", RtfSepTab);
			// Order matters here. \pard is replaced before \par so it is not read as \par followed
			// by d. The \par forms that include line breaks come before plain \par so that a mark
			// and its break give one separator.
			rtf = rtf.Replace($"\\pard", RtfSepParagraphD.ToString());
			rtf = rtf.Replace("\\par\r\n\r\n", RtfSepLine); //retour à la ligne, fin de paragraphe et début de paragraphe
			rtf = rtf.Replace("\\par\r\n", RtfSepLine); //retour à la ligne, fin de paragraphe et début de paragraphe
			rtf = rtf.Replace("\\par", RtfSepLine);
			rtf = rtf.Replace("\r\n", RtfSepLine);

			rtf = rtf.Replace(@"\rquote", @"'").Replace(@"\ldblquote", "\"").Replace(@"\rdblquote", "\"");
			// One trailing separator is removed so the text does not end with an extra paragraph.
			if (rtf.EndsWith(RtfSepLine))
				rtf = rtf[..^1];

			// current is not yet in lst. The input begins at \pard, whose marker comes first, so
			// nothing is written to it before a marker adds a listed element.
			RtfElement? current = new();

			for (int i = 0; i < rtf.Length; i++)
			{
				var x = rtf[i];
				switch (x)
				{
					case RtfSepParagraph:
						lst.Add(new RtfElement("par", ""));
						lst.Add(new RtfElement());
						current = lst[^1];
						NextIsConfig = false;
						break;
					case RtfSepParagraphD:
						lst.Add(new RtfElement("par", "") { IsPard = true });
						lst.Add(new RtfElement());
						current = lst[^1];
						NextIsConfig = false;
						break;
					case 'Щ':
						if (current != null) current.Text += "\n"; // Separateur d'entrée DANS un paragraphe
						lst.Add(new RtfElement("par", ""));
						lst.Add(new RtfElement());
						current = lst[^1];
						NextIsConfig = false;
						break;
					case 'Ђ': //Tabulation
						if (current == null)
						{
							lst.Add(new RtfElement("tab", ""));
							lst.Add(new RtfElement());
							current = lst[^1];
						}
						else
							current.Text += "\u200B\u200B\u200B    ";
						NextIsConfig = false;
						break;
					case '{':
						lst.Add(new RtfElement("{", ""));
						lst.Add(new RtfElement());
						current = lst[^1];
						NextIsConfig = false;
						break;
					// A backslash either extends the current control group, so \b\i collects into
					// one Config, or starts a new element. Letters after it go to Config until a
					// space or a marker ends the group.
					case '\\':
						if (NextIsConfig && current != null)
							current.Config += x;
						else
						{ //Nouveau bloc
							lst.Add(new RtfElement(x.ToString(), ""));
							current = lst[^1];
						}
						NextIsConfig = true;
						break;
					case ' ':
						if (NextIsConfig)
							NextIsConfig = false;
						else if (current != null)
							current.Text += current.Text == "" ? "\u200B " : x; //SO : pour réellement afficher premier espace du rtf, pas seulement le séparteur de config
						break;
					case '}':
						lst.Add(new RtfElement("}", ""));
						lst.Add(new RtfElement());
						current = lst[^1];
						NextIsConfig = false;
						break;
					default:
						if (current != null)
						{
							// ¥ is never taken into a control word.
							if (NextIsConfig && x.ToString() != "¥")
								current.Config += x;
							else //Écriture de texte
								current.Text += x;
							//Traitement spécial des images
							if (current.Config == @"\pict")
							{
								// Once Config reads \pict, everything up to the first space after
								// pichgoal is appended to Config. The text up to the next }
								// becomes the image data, and i jumps past the consumed part.
								int posStart = i + rtf[(i + 1)..].IndexOf("pichgoal");
								posStart = posStart + rtf[posStart..].IndexOf(' ');
								current.Config = current.Config + rtf[(i + 1)..posStart];
								current.Text = rtf[(posStart + 1)..];
								current.Text = current.Text[..current.Text.IndexOf('}')];
								i = i + current.Config.Length - 4 + current.Text.Length;
								current.Text = current.Text.Replace(RtfSepLine, "");
							}
						}
						break;
				}
			}
			// Empty elements added after markers and never filled are dropped here.
			lst.RemoveAll(o => o.Config == "" && o.Text == "");

			//Traitements des images
			int pictLevel = -1;
			RtfElement? curImg = null;
			bool baliseImgDone = false;
			foreach (var x in lst)
			{
				// A field such as HYPERLINK "x" becomes a hyperlink element whose Text is x. The
				// first 11 characters cover the keyword, space and opening quote, and the last
				// character, the closing quote, is cut.
				if (x.Text.StartsWith("HYPERLINK "))
				{
					x.Config = "hyperlink";
					x.Text = x.Text[11..(x.Text.Length - 1)];

				}

				// The space in each marker is dropped, and each ж with its two hex characters is
				// decoded.
				x.Text = GetvalidRTfLine(x.Text.Replace(RtfSepSpecialCar, "ж"));

				if (x.Config == @"\pict")
				{
					// A \pict element takes in the elements that follow until its braces balance.
					curImg = x;
					pictLevel = 1; //Nbre de {
					baliseImgDone = false;
					lst[lst.IndexOf(x) - 1].Config = ""; //Le "}" avant
					lst[lst.IndexOf(x) - 1].Text = ""; //Le "}" avant
				}
				else if (curImg != null)
				{
					// Each absorbed element's Config is appended to the picture's Config. Their
					// text is appended only after a Config containing pichgoal has been seen.
					curImg.Config += (x.Config == "return" ? "" : x.Config);
					if (baliseImgDone)
						curImg.Text += x.Text;
					if (x.Config == "{")
						pictLevel++;
					if (x.Config == "}")
						pictLevel--;
					// pictLevel starts at 1, so the } that balances the picture group ends the
					// absorption.
					if (pictLevel == 0)
					{
						curImg = null;
						baliseImgDone = false;
					}
					if (!baliseImgDone && x.Config.Contains("pichgoal"))
						baliseImgDone = true;
					x.Text = "";
					x.Config = "";
				}
			}

			lst.RemoveAll(o => o.Config == "" && o.Text == "");
			return lst;
		}
		/// <summary>
		/// Extraction des caractères spéciaux du RTF
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		private static string GetvalidRTfLine(string line)
		{
			// Each ж followed by two characters is read as a hex character code, so ж3B becomes ;.
			// ж80 is mapped to code 20AC first. The two characters must be hex digits, or
			// Convert.ToInt32 throws.
			var rg = Rg_Line();
			foreach (Match match in rg.Matches(line).Cast<Match>())
			{
				if (match != null)
				{
					string str = match.Value;
					if (str == "ж80")
					{
						str = "ж20AC";
					}
					line = line.Replace(match.Value, Convert.ToChar(Convert.ToInt32(str.Replace("ж", "0x"), 16)).ToString()); //pour le point virgule (;) = 0x3B instead of 3B
				}
			}
			return line;
		}
		#endregion

		/// <summary>
		/// Rg_01 matches innermost brace groups. Rg_03 and Rg_04 use .NET balancing groups to match
		/// the whole \fonttbl or \colortbl group with its nested braces. Rg_Line matches ж and the
		/// two characters after it.
		/// </summary>
		[GeneratedRegex(@"\{([^{}]+)\}")]
		private static partial Regex Rg_01();
		[GeneratedRegex(@"\{\\fonttbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
		private static partial Regex Rg_03();
		[GeneratedRegex(@"\{\\colortbl(?:[^{}]|(?<Open>\{)|(?<-Open>\}))+\}")]
		private static partial Regex Rg_04();
		[GeneratedRegex(@"ж.{2}")]
		private static partial Regex Rg_Line();
	}
}
