using iText.Kernel.Colors;
using iText.Layout.Properties;
using System;
using System.Xml;

namespace PridaRen.PolyReport
{
    /// <summary>
    /// One placed element of the report layout: its XML source, page, position and size, plus the
    /// flags that decide page breaking.
    /// </summary>
    internal class Info(
       string type,
       XmlElement elt,
       object obj,
       int page,
       float x,
       float y,
       float w,
       float h,
       bool bottomPage,
       bool startInBottomPage,
       bool keepUnit,
       int plan,
       float rotation,
       string endsection,
       bool hasPageInfo,
       DeviceRgb backGroundColor = null,
       bool repeatGroupOnEachPage = false,
       bool isDrawingObject = false)
    {
        public string Type = type;
        /// <summary>
        /// Elt must not be null here or construction throws; a missing "id" attribute gives an
        /// empty Id.
        /// </summary>
        public string Id = elt.GetAttribute("id");
        public XmlElement Elt = elt;
        public object Obj = obj;
        public int Page = page;
        public float X = x;
        //                                                                                -->  Pour trouver la place de l'élément dans la page
        private float y = y;
        /// <summary>
        /// For type "l" BottomEdge takes h itself; for every other type it is y + h, e.g. Y 100 and
        /// H 20 give 120. The H setter and the initializer below apply the same rule and must stay
        /// identical.
        /// </summary>
        public float Y { get => y; set { y = value; BottomEdge = (Type == "l" ? (y == h ? y : h) : (y + h)); } }
        public float W = w;
        private float h = h;
        public float H { get => h; set { h = value; BottomEdge = (Type == "l" ? (y == h ? y : h) : (y + h)); } }
        /// <summary>
        /// Initial BottomEdge uses the same rule as the Y and H setters, so a freshly built Info is
        /// consistent before any setter runs.
        /// </summary>
        public float BottomEdge = (type == "l" ? (y == h ? y : h) : (y + h));

        public bool BottomPage = bottomPage;                                            // Si true, c'est un item en bas de page (footer)
        public bool StartInBottomPage = startInBottomPage;                              // Si true, l'item commence en bas de page mais peut déborder en haut du footer
        public bool KeepUnit = keepUnit;                                                // Si true, garder l'unité complète dans la même page
        /// <summary>
        /// The value is copied once when the Info is built; later changes to
        /// PolyReportVar.BottomOrigin do not reach existing items.
        /// </summary>
        public bool BottomOrigin = PolyReportVar.BottomOrigin;                          // Si true, le repère est inversé par rapport à l'impression, il faut retirer le Y de hauteur de page (Height)
        public int Plan = plan;
        public bool IsRTF = false;                                                      // S'il s'agit d'une cellule texte en RTF il faut stocker l'information pour que le prépare ne fasse pas de modif dessus
        public float Rotation = rotation;
        public string EndSection = endsection;
        public bool HasPageInfo = hasPageInfo;
        public string Value;
        public Info RectangleParagraph;
        public DeviceRgb BackGroundColor = backGroundColor;                 // Si non vide, couleur de la cellule abaissée
        public bool RepeatGroupOnEachPage = repeatGroupOnEachPage;
        public bool MoveToNextPage;
        public bool IsDrawingObject = isDrawingObject;

        /// <summary>
        /// Section marker: type "zSection", empty object, X, W and H at zero, plan and rotation
        /// zero. With H at 0, BottomEdge equals y.
        /// </summary>
        public Info(XmlElement elt, int page, float y, bool bottomPage, DeviceRgb backGroundColor)
            : this("zSection", elt, "", page, 0, y, 0, 0, bottomPage, false, false, 0, 0, "", false, backGroundColor)
        {
        }
    }

    /// <summary>
    /// Per-page bookkeeping: start position, whether anything was placed, and the counters used for
    /// page numbering.
    /// </summary>
    internal class PageInfo(int page, float yp)
    {
        public int Page = page;                             // Page sur lequel l'item doit être imprimé
        public bool IsEmpty = true;                         // Pour savoir s'il y a des items sur la page
        public float YPosition = yp;                        // Position y de départ d'écriture sur la page
        public int TotalPageCount = 0;                      // Nombre total de pages sur PolyReport
        public int Scp;                                     // Nombre de pages sur le PDF à partir duquel le PolyReport est reconstitué
        public float DiffBottomPage;                        // Calcul la différence de page à prendre en compte pour calculer le nombre de  page total à cause des élements qui se trouvent en bas de page
        public string PdfName;                              // Nom de la page PDF correspondante
        public int? pdfTotalPageCount;                      // Le nombre total de pages sur le doc final, pour formatter la pagination correctement
        public bool oddPage = false;                        // Si true, la page PDF sera impairement numérotée
    }
}
