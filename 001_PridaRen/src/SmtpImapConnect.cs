/*
 * Loads the current user's outgoing and incoming mail settings from the database into public
 * fields. Any column that comes back null or empty leaves the field at its default: port 25 for
 * SMTP, 993 for IMAP, and empty strings otherwise. The constructor runs one query keyed on the
 * user name and copies the first row. When no table comes back, it writes an error to the event
 * log instead.
 */
using System.Data;

namespace PridaRen
{
    public class SmtpImapConnect
    {
        public string SmtpServer = "";
        public int SmtpPort = 25;
        public string SmtpName = "";
        public string SmtpSignature = "";
        public string SmtpUsername = "";
        public string SmtpPassword = "";
        public string SmtpError = "";

        public string ImapServer = "";
        public int ImapPort = 993;
        public string ImapUsername = "";
        public string ImapPassword = "";
        public string ImapError = "";

        public bool DoEvent = false;

        public SmtpImapConnect(PolyData pold, bool doEvent = false)
        {
            DoEvent = doEvent;
            // The user name is inserted twice with single quotes doubled, so it stays inside the
            // SQL literals. ISNULL makes SMTP_NAME fall back to that name, and rows without an
            // SMTP server are excluded.
            DataTable? dt = pold.GetDataQuery($"SELECT ISNULL(SMTP_NAME, '{pold.Username?.Replace("'","''")}') SMTP_NAME, SMTP_SIGNATURE, SMTP, SMTP_PORT, IMAP, IMAP_PORT, SMTP_USER, SMTP_PWD FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = '{pold.Username?.Replace("'", "''")}' AND ISNULL(SMTP, '') <> ''", "", false, false, true);
            if (dt != null)
            {
                string tmp;
                // Each column is formatted through interpolation, so a database null becomes an
                // empty string and the matching field keeps its default. Only the first row is
                // read.
                tmp = $"{dt.Rows[0][0]}";
                if (tmp != "") SmtpName = tmp;
                tmp = $"{dt.Rows[0][1]}";
                if (tmp != "") SmtpSignature = tmp;
                tmp = $"{dt.Rows[0][2]}";
                if (tmp != "") SmtpServer = tmp;
                tmp = $"{dt.Rows[0][3]}";
                if (tmp != "") SmtpPort = int.Parse(tmp);
                tmp = $"{dt.Rows[0][4]}";
                if (tmp != "") ImapServer = tmp;
                tmp = $"{dt.Rows[0][5]}";
                if (tmp != "") ImapPort = int.Parse(tmp);
                tmp = $"{dt.Rows[0][6]}";
                if (tmp != "")
                    SmtpUsername = ImapUsername = tmp;
                tmp = $"{dt.Rows[0][7]}";
                if (tmp != "")
                    SmtpPassword = ImapPassword = General.Decrypt(tmp) ?? "";
            }
            else
            {
                pold.WriteErrorInEventLog("SmtpImapConnect", "Les paramètres smtp et imap de l'utilisateur " + pold.Username + " ne sont pas renseigné dans la base du personnel.");
            }
        }

    }
}
