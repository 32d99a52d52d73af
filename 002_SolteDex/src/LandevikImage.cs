/*
 * An Image that keeps the DataRow it was built from and a result string, initially empty.
 */
using System.Data;
using Microsoft.Maui.Controls;

namespace SolteDex
{
    class LandevikImage : Image
    {
        public DataRow Dr;
        public string result;
        public LandevikImage(DataRow dr)
        {
            Dr = dr;
            result = "";
        }
    }
}
