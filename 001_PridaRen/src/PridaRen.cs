/*
 * Declares a callback type that takes no arguments and returns nothing, so any such method can be
 * assigned to it.
 */
using QRCoder;
using System.Net.NetworkInformation;
using MimeKit;
using MailKit.Security;
using MimeKit.Text;
using System.Linq.Expressions;
using MailKit;
using System.Security.Cryptography;
using FluentFTP;
using PridaRen.PolyReport;
using Docnet.Core;

namespace PridaRen
{
    public delegate void SQLNotification();
}
