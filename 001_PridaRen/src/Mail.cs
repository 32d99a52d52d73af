/*
 * Builds a MIME message from the siC SMTP settings, the caller's address lists, body text and
 * attachment paths, then sends it over a MailKit connection opened and closed within the same
 * call. AddAddresses fills the To, Cc and Bcc lists and throws on an address it cannot parse; the
 * catch in SendMail turns that, like any other failure inside its try, into a string starting with
 * "ERR:". Callers therefore get "OK" or an error text rather than an exception. IsHtml decides
 * whether the body, with the signature appended, goes out as HTML or as plain text.
 */
using System;
using System.IO;
using System.Linq;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace PridaRen.Mails
{
    /// <summary>Mail sending with the SMTP settings of the current user.</summary>
    public static class Mail
    {
        /// <summary>
        /// Sends a mail through MailKit with the siC settings. Addresses are split on ";" or ",".
        /// Returns "OK", else the error text.
        /// </summary>
        public static string SendMail(SmtpImapConnect siC, string to, string subject, string body, string[] attachments, string cc = "", string cci = "", bool ackReceipt = false, bool ackRead = false, string importance = "Normal")
        {
            try
            {
                // A null siC or a blank server returns here, before any message is built or any
                // connection is tried.
                if (siC == null || string.IsNullOrWhiteSpace(siC.SmtpServer)) return "ERR:Serveur SMTP non renseigné";
                var message = new MimeMessage();
                // SmtpName is the sender: an address, or else a display name for the SMTP user's
                // address.
                MailboxAddress? from;
                // The sender is SmtpName when it parses as an address. Otherwise it is the
                // SmtpUsername address, with SmtpName, when set, as its display name. If neither
                // holds an address, the method returns an error.
                if (siC.SmtpName.Contains('@') && MailboxAddress.TryParse(siC.SmtpName, out from)) { }
                else if (siC.SmtpUsername.Contains('@') && MailboxAddress.TryParse(siC.SmtpUsername, out from))
                {
                    if (siC.SmtpName != "") from.Name = siC.SmtpName;
                }
                else return "ERR:Adresse d'expéditeur invalide : " + (siC.SmtpName != "" ? siC.SmtpName : siC.SmtpUsername);
                message.From.Add(from);
                AddAddresses(message.To, to);
                AddAddresses(message.Cc, cc);
                AddAddresses(message.Bcc, cci);
                // Blank or separator-only lists add nothing, so this catches a mail with no
                // recipient at all.
                if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0) return "ERR:Aucun destinataire";
                message.Subject = subject ?? "";
                // English and French words are accepted in any case; anything else, null included,
                // gives Normal.
                message.Importance = (importance ?? "").Trim().ToLowerInvariant() switch
                {
                    "high" or "haute" or "élevée" or "elevee" => MessageImportance.High,
                    "low" or "basse" or "faible" => MessageImportance.Low,
                    _ => MessageImportance.Normal
                };
                // Both receipt headers point back to the sender address chosen above.
                if (ackReceipt) message.Headers.Add("Return-Receipt-To", from.Address);
                if (ackRead) message.Headers.Add(HeaderId.DispositionNotificationTo, from.Address);

                string text = body ?? "";
                // The signature follows a "<br/>" when the body already looks like HTML, else two
                // line breaks.
                if (siC.SmtpSignature != "") text += (IsHtml(text) ? "<br/>" : "\r\n\r\n") + siC.SmtpSignature;
                var builder = new BodyBuilder();
                // An HTML signature makes the whole text HTML even when the body alone is plain.
                if (IsHtml(text) || IsHtml(siC.SmtpSignature)) builder.HtmlBody = text;
                else builder.TextBody = text;
                foreach (string file in attachments ?? [])
                {
                    if (string.IsNullOrWhiteSpace(file)) continue;
                    // A missing file stops the send before any connection; blank paths are just
                    // skipped.
                    if (!File.Exists(file)) return "ERR:Pièce jointe introuvable : " + file;
                    builder.Attachments.Add(file);
                }
                message.Body = builder.ToMessageBody();

                using var smtp = new SmtpClient { Timeout = 60000 };
                // Port 465 starts TLS at connect; any other port lets MailKit pick the security
                // from the port and what the server offers.
                var security = siC.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto;
                smtp.Connect(siC.SmtpServer, siC.SmtpPort, security);
                // Authentication is skipped when no user name is set or when the server announces
                // no authentication.
                if (siC.SmtpUsername != "" && smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    smtp.Authenticate(siC.SmtpUsername, siC.SmtpPassword);
                smtp.Send(message);
                smtp.Disconnect(true);
                return "OK";
            }
            catch (Exception ex)
            {
                // Address, connection, authentication and send failures all come back as "ERR:"
                // plus the message.
                return "ERR:" + ex.Message;
            }
        }

        static void AddAddresses(InternetAddressList list, string? addresses)
        {
            // Both ";" and "," separate addresses, and empty trimmed entries are dropped, so "x;
            // ;y," gives two entries.
            foreach (string a in (addresses ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (MailboxAddress.TryParse(a, out MailboxAddress? m)) list.Add(m);
                else throw new FormatException("Adresse invalide : " + a);
            }
        }

        /// <summary>
        /// A rough test that needs both a "&lt;" and a "&lt;/": "a &lt; b" stays plain text, while
        /// "&lt;b&gt;x&lt;/b&gt;" counts as HTML.
        /// </summary>
        static bool IsHtml(string? text) => !string.IsNullOrEmpty(text) && text.Contains('<') && text.Contains("</");
    }
}
