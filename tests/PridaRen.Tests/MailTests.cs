/*
 * Checks that mail settings are read through the shared jobs fixture and that mail is sent through
 * the fixture's test SMTP server. Each instance receives the collection fixture and gets its own
 * temporary folder, which Dispose deletes with its contents. The first test compares the settings
 * read for the fixture's connection with those for a connection built on another key. The second
 * test sends one message, parses it back and checks its headers and parts. It then moves the port
 * to a free one and expects an error string.
 */
using Landevik.Testing;
using MimeKit;
using PridaRen.Mails;
using Xunit;

namespace PridaRen.Tests;

[Collection("Jobs")]
public class MailTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("h4-mail-").FullName;
    readonly JobsApi api;
    /// <summary>
    /// The fixture is shared across the collection, so received mail is cleared here; otherwise
    /// messages from earlier tests would still be on the server when a test reads the messages
    /// back.
    /// </summary>
    public MailTests(JobsApi api) { this.api = api; api.Smtp.ClearReceivedEmail(); }
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SmtpImapConnect_ReadsTiers_OrKeepsDefaults()
    {
        var siC = new SmtpImapConnect(api.Pold);
        // The SMTP host and port match the fixture's test SMTP server, while IMAP keeps its own
        // host and port 993; both logins share one address and one password.
        Assert.Equal(("mdurand", "Cordialement", "127.0.0.1", api.Smtp.Configuration.Port), (siC.SmtpName, siC.SmtpSignature, siC.SmtpServer, siC.SmtpPort));
        Assert.Equal(("imap.landevik.fr", 993), (siC.ImapServer, siC.ImapPort));
        Assert.Equal(("mdurand@landevik.fr", "mdurand@landevik.fr"), (siC.SmtpUsername, siC.ImapUsername));
        Assert.Equal(("s3cret", "s3cret"), (siC.SmtpPassword, siC.ImapPassword));

        var none = new SmtpImapConnect(new PolyData(api.Server.Url, "k-sansmail", 30000));
        // When no settings are found, server and credentials stay empty and the port keeps 25, the
        // standard SMTP port.
        Assert.Equal(("", 25, "", ""), (none.SmtpServer, none.SmtpPort, none.SmtpUsername, none.SmtpPassword));
    }

    [Fact]
    public void SendMail_DeliversWithCopiesAttachmentImportanceAndReceipts()
    {
        var siC = new SmtpImapConnect(api.Pold);
        string att = Path.Combine(dir, "bon.csv");
        File.WriteAllText(att, "A100;3");

        // After the attachment list, the arguments are the copy address, the blind-copy address,
        // the two receipt flags and an importance name; "Haute" ends up as MessageImportance.High.
        Assert.Equal("OK", Mail.SendMail(siC, "client@exemple.fr", "Votre bon", "Bonjour", [att], "chef@landevik.fr", "archive@landevik.fr", true, true, "Haute"));

        MimeMessage m = Assert.Single(api.Mails(1));
        Assert.Equal("Votre bon", m.Subject);
        Assert.Equal("mdurand@landevik.fr", m.From.Mailboxes.Single().Address);
        Assert.Equal("client@exemple.fr", m.To.Mailboxes.Single().Address);
        Assert.Equal("chef@landevik.fr", m.Cc.Mailboxes.Single().Address);
        Assert.Empty(m.Bcc);
        // A blind copy leaves no header in the message, so the archive address is looked for among
        // the envelope recipients the SMTP server recorded.
        Assert.Contains(api.Smtp.ReceivedEmail[0].ToAddresses.Concat(api.Smtp.ReceivedEmail[0].BccAddresses), a => a.Address == "archive@landevik.fr");
        Assert.Equal("bon.csv", m.Attachments.Single().ContentDisposition.FileName);
        Assert.Equal(MessageImportance.High, m.Importance);
        // Both receipt flags show up as headers that carry the sender's address.
        Assert.Equal("mdurand@landevik.fr", m.Headers[HeaderId.DispositionNotificationTo]);
        Assert.Equal("mdurand@landevik.fr", m.Headers["Return-Receipt-To"]);
        Assert.Contains("Bonjour", m.TextBody);
        Assert.Contains("Cordialement", m.TextBody);

        // FreePort returns a port that nothing listens on, so the send fails and SendMail returns
        // a string starting with ERR: instead of throwing.
        siC.SmtpPort = LandevikServer.FreePort();
        Assert.StartsWith("ERR:", Mail.SendMail(siC, "client@exemple.fr", "Votre bon", "Bonjour", []));
    }
}
