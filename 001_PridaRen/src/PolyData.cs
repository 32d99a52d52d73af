/*
 * Declares SaveResponse, the enumeration whose values report the outcome of SaveDataRow's save
 * attempts.
 */
using QRCoder;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Web;

namespace PridaRen
{
    public partial class PolyData
    {
        public enum SaveResponse
        { UnChanged, SQLError, StopEvt, DrNothing, NoTableMain, Detached, NoPrimaryKey, Ok }
    }
}
