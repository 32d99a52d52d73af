/*
 * Holds one pick-list row as GF.SetItems builds it: key, image, shown texts and filter text.
 */
using Microsoft.Maui.Controls;

namespace SolteDex
{
    class Item
    {
        public string id;
        public ImageSource Img { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Search { get; set; }
    }
}
