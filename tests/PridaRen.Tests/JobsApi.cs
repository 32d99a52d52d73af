using Landevik.Testing;
using System.Security.Cryptography;
using netDumbster.smtp;
using Xunit;

namespace PridaRen.Tests;

/// <summary>
/// The API replacement with the rows the job tests read (user mdurand, whose TIERS row points
/// at a loopback SMTP server; user sansmail has none), shared by the job test classes.
/// </summary>
public sealed class JobsApi : IDisposable
{
    public LandevikServer Server { get; } = new("SQPX_PRIDAREN_JOBS", "k-mdurand=mdurand", "k-sansmail=sansmail");
    public SimpleSmtpServer Smtp { get; } = SimpleSmtpServer.Start(LandevikServer.FreePort());
    public PolyData Pold { get; }

    public JobsApi()
    {
        Server.Sql($"""
            CREATE TABLE ARTICLE (CODE varchar, LIBELLE varchar, PRIX numeric(10,2), QTE integer, ACTIF boolean);
            INSERT INTO ARTICLE VALUES ('A100', 'Clé', 12.5, 3, true), ('B200', 'Écrou; M8', 0.25, 5, false);
            CREATE TABLE CONTACT (EMAIL varchar, CC varchar, CCI varchar, SUJET varchar, CORPS varchar);
            INSERT INTO CONTACT VALUES ('a@exemple.fr', 'chef@landevik.fr', '', 'Relance A', 'Bonjour A'), ('b@exemple.fr', '', '', 'Relance B', 'Bonjour B');
            GRANT SELECT ON ARTICLE, CONTACT TO mdurand;
            CREATE SCHEMA dbo; GRANT USAGE ON SCHEMA dbo TO PUBLIC;
            CREATE FUNCTION dbo.facture_x(id uuid) RETURNS text LANGUAGE sql
              AS $$ SELECT '<Invoice><ID>' || id || '</ID><Seller>Dupont & Fils</Seller></Invoice>' $$;
            INSERT INTO TIERS (DESIGNATION, UTILISATEUR_SEQUOIA, SMTP_SIGNATURE, SMTP, SMTP_PORT, IMAP, IMAP_PORT, SMTP_USER, SMTP_PWD)
              VALUES ('mdurand', true, 'Cordialement', '127.0.0.1', {Smtp.Configuration.Port}, 'imap.landevik.fr', 993, 'mdurand@landevik.fr', '{Encrypt("s3cret")}');
            """);
        Pold = new PolyData(Server.Url, "k-mdurand", 30000);
    }

    /// <summary>AES-256-CBC/PKCS7, key SHA-256("&lt;your_key&gt;"), Base64(IV + cipher text): what General.Decrypt reads.</summary>
    static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("<your_key>"));
        aes.GenerateIV();
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(System.Text.Encoding.UTF8.GetBytes(plain), aes.IV)]);
    }

    /// <summary>The mails received so far, parsed; waits up to 5 s for <paramref name="count"/>.</summary>
    public List<MimeKit.MimeMessage> Mails(int count)
    {
        for (int i = 0; i < 50 && Smtp.ReceivedEmailCount < count; i++) Thread.Sleep(100);
        return Smtp.ReceivedEmail.Select(m => MimeKit.MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(m.Data)))).ToList();
    }

    public void Dispose()
    {
        Smtp.Stop();
        Server.Dispose();
    }
}

[CollectionDefinition("Jobs")]
public class JobsCollection : ICollectionFixture<JobsApi> { }
