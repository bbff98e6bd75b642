using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Belnolia.Links;
using Belnolia.Links.Mail;
using Belnolia.Protocols;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the POP3/SMTP stand-in (stubs/Pop3Smtp/pop3smtp.py) on two free ports of 127.0.0.1,
    /// its mailbox and outbox in a temporary folder.
    /// </summary>
    public sealed class MailServerFixture : IDisposable
    {
        private readonly Process m_Process;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString("N"));
        public string Mailbox => Path.Combine(Folder, "mailbox");
        public string Outbox => Path.Combine(Folder, "outbox");
        public int Pop3Port { get; } = FreePort();
        public int SmtpPort { get; } = FreePort();

        public MailServerFixture()
        {
            string script = Path.Combine(MailTests.RepoRoot, "stubs", "Pop3Smtp", "pop3smtp.py");
            m_Process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --mailbox \"{1}\" --outbox \"{2}\" --pop3-port {3} --smtp-port {4}", script, Mailbox, Outbox, Pop3Port, SmtpPort)) { UseShellExecute = false, RedirectStandardOutput = true });
            m_Process.StandardOutput.ReadLine(); // printed once both ports listen
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            try { m_Process.Kill(); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    /// <summary>
    /// The mail link (025, 028): the Pop3 provider with the shipped pop3link.config against the
    /// stand-in, EML reading (MIMER's reader over MimeKit) and address parsing.
    /// </summary>
    public class MailTests : IClassFixture<MailServerFixture>
    {
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(MailTests).Assembly.Location), "..", ".."));
        private const string Date = "Tue, 01 Dec 2026 10:00:00 +0000";
        private readonly MailServerFixture m_Server;

        public MailTests(MailServerFixture server)
        {
            m_Server = server;
        }

        /// <summary>Encoded words, nested multiparts, quoted-printable, base64, an inline image.</summary>
        private static string Multipart(string id) =>
            "From: =?utf-8?Q?J=C3=BCrgen_M=C3=BCller?= <jm@example.com>\r\n" +
            "To: Support <support@example.org>\r\n" +
            "Subject: =?iso-8859-1?B?Q29tbWFuZGUgbuk=?= 42 [T-7]\r\n" +
            "Date: " + Date + "\r\n" +
            "Message-ID: <" + id + "@example.com>\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"outer\"\r\n\r\n" +
            "--outer\r\nContent-Type: multipart/alternative; boundary=\"inner\"\r\n\r\n" +
            "--inner\r\nContent-Type: text/plain; charset=iso-8859-1\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n" +
            "Bonjour, d=E9j=E0 vu.\r\n" +
            "--inner\r\nContent-Type: multipart/related; boundary=\"rel\"\r\n\r\n" +
            "--rel\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" +
            "<p>Bonjour <img src=\"cid:logo@x\"></p>\r\n" +
            "--rel\r\nContent-Type: image/gif\r\nContent-ID: <logo@x>\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
            "R0lGODlh\r\n" +
            "--rel--\r\n--inner--\r\n" +
            "--outer\r\nContent-Type: application/pdf; name=\"facture.pdf\"\r\n" +
            "Content-Disposition: attachment; filename=\"=?utf-8?Q?r=C3=A9sum=C3=A9.pdf?=\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
            "JVBERi0xLjQK\r\n" +
            "--outer--\r\n";

        private string WriteEml(string folder, string name, string text)
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name + ".eml");
            File.WriteAllText(file, text, Encoding.ASCII);
            return file;
        }

        /// <summary>The shipped settings file, moved to the stand-in's ports.</summary>
        private Pop3 LoadProvider(string messageIdMode = null, string accountSetting = "")
        {
            string config = Path.Combine(m_Server.Folder, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(config, File.ReadAllText(Path.Combine(RepoRoot, "config", "pop3link.config")).Replace("11110", m_Server.Pop3Port.ToString()).Replace("11025", m_Server.SmtpPort.ToString()).Replace("</Account>", accountSetting + "</Account>"));
            var pop3 = new Pop3("pop3");
            pop3.GlobalSettings["AttachmentsFolder"] = Path.Combine(m_Server.Folder, "attachments");
            pop3.GlobalSettings["MessageIdMode"] = messageIdMode;
            Assert.True(pop3.Load(config));
            return pop3;
        }

        [Fact]
        public void Pop3_LoadMakesTheAccountAndItsFolder()
        {
            IMailContext account = LoadProvider().GetContext("support");
            Assert.Equal("support@example.org", account.PrimaryAddress.Address);
            Assert.True(Directory.Exists(Path.Combine(m_Server.Folder, "attachments", "support")));
        }

        [Fact]
        public void Pop3_PollDownloadsEachNewMessageOnce()
        {
            WriteEml(m_Server.Mailbox, "1", Multipart("poll1"));
            Pop3 pop3 = LoadProvider();
            var known = new HashSet<string>();
            var added = new List<IMailItem>();
            pop3.MailIdExists += (context, id) => known.Contains(id);
            pop3.MailItemAdded += (context, item) => { added.Add(item); known.Add(item.LinkId); };
            // the provider works every 10th tick; after polling its one account, every 60th
            for (int i = 0; i < 10; i++)
                pop3.Poll();
            // mode 0: the id is the Message-ID followed by the Date header, '<' '>' become _B_
            var eml = (EmlMessage)Assert.Single(added);
            Assert.Equal("<poll1@example.com>" + Date, eml.LinkId);
            Assert.Equal(Path.Combine(m_Server.Folder, "attachments", "support", "_B_poll1@example.com_B_" + Date + ".eml"), eml.EmlLink);
            Assert.Equal("jm@example.com", eml.From.Address);

            WriteEml(m_Server.Mailbox, "2", Multipart("poll2"));
            for (int i = 0; i < 60; i++)
                pop3.Poll();
            Assert.Equal(new[] { "<poll1@example.com>" + Date, "<poll2@example.com>" + Date }, added.Select(a => a.LinkId));
            Assert.Equal(2, Directory.GetFiles(m_Server.Mailbox).Length); // mode 0 leaves them on the server
            foreach (string file in Directory.GetFiles(m_Server.Mailbox))
                File.Delete(file);
        }

        [Fact]
        public void Pop3_UidModeWithMessageInIdFalseDeletesFromTheServer()
        {
            WriteEml(m_Server.Mailbox, "u1", Multipart("uid1"));
            WriteEml(m_Server.Mailbox, "u2", "From: a@example.com\r\nSubject: no id\r\n\r\nbody\r\n");
            // global mode 2 (server uids); MessageInID false adds 10: delete once handed over
            Pop3 pop3 = LoadProvider("2", "<MessageInID>false</MessageInID>");
            var added = new List<string>();
            pop3.MailIdExists += (context, id) => false;
            pop3.MailItemAdded += (context, item) => added.Add(item.LinkId + " " + item.Subject);
            for (int i = 0; i < 10; i++)
                pop3.Poll();
            Assert.Equal(new[] { "u1 Commande né 42 [T-7]", "u2 no id" }, added);
            Assert.Empty(Directory.GetFiles(m_Server.Mailbox));
        }

        [Fact]
        public void Pop3_DeletionModeWithMessageInIdTrueKeepsTheMailOnTheServer()
        {
            string file = WriteEml(m_Server.Mailbox, "k1", Multipart("keep1"));
            // global mode 10 (delete once handed over); MessageInID true takes the 10 off
            Pop3 pop3 = LoadProvider("10", "<MessageInID>true</MessageInID>");
            var added = new List<string>();
            pop3.MailIdExists += (context, id) => false;
            pop3.MailItemAdded += (context, item) => added.Add(item.LinkId);
            for (int i = 0; i < 10; i++)
                pop3.Poll();
            Assert.Equal(new[] { "<keep1@example.com>" + Date }, added);
            Assert.True(File.Exists(file));
            File.Delete(file);
        }

        [Fact]
        public void Pop3_SendMessageGoesOutThroughSmtp()
        {
            Pop3 pop3 = LoadProvider();
            IMailContext sentBy = null;
            pop3.MailItemSent += (context, message) => sentBy = context;
            pop3.SendMessage(new System.Net.Mail.MailMessage("support@example.org", "client@example.com", "Re: order", "Shipped."));
            Assert.Equal("support", sentBy?.ContextId);
            string sent = File.ReadAllText(Directory.GetFiles(m_Server.Outbox).Single());
            Assert.Contains("To: client@example.com", sent);
            Assert.Contains("Subject: Re: order", sent);
            Assert.Contains("Shipped.", sent);
        }

        [Fact]
        public void Pop3_WrongPasswordIsALinkException()
        {
            var connection = new Pop3Connection("127.0.0.1", m_Server.Pop3Port);
            Assert.True(connection.Connect(false));
            Exception e = Assert.ThrowsAny<Exception>(() => connection.Authenticate(new NetworkCredential("test", "wrong")));
            Assert.Equal("CRPop3Link.LinkException", e.GetType().FullName);
            connection.Disconnect();
        }

        [Fact]
        public void Eml_ReadsAddressesSubjectBodiesAndAttachments()
        {
            var item = new EmlMessage(null) { EmlLink = WriteEml(m_Server.Folder, "read", Multipart("read")) };
            Assert.Equal("Jürgen Müller <jm@example.com>", item.From.Name.Trim() + " <" + item.From.Address + ">");
            Assert.Equal("support@example.org", item.To.Single().Address);
            Assert.Equal("Commande né 42 [T-7]", item.Subject);
            Assert.Equal("T-7", item.ConversationId);
            Assert.Equal("<read@example.com>", item.LinkId);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), item.SendTime.ToUniversalTime());
            Assert.Equal("Bonjour, déjà vu.", item.TextBody);
            Assert.Equal("<p>Bonjour <img src=\"cid:logo@x\"></p>", item.HtmlBody);
            Assert.Equal(new[] { "<logo@x> image/gif Inline GIF89a", "résumé.pdf application/pdf Attachment %PDF-1.4\n" },
                item.Attachments.Select(a => a.Name + " " + a.ContentType + " " + a.Disposition + " " + Encoding.ASCII.GetString(a.Content).Substring(0, Math.Min(9, a.Content.Length))));
        }

        [Fact]
        public void Eml_SinglePartHtmlWithoutMessageId()
        {
            var item = new EmlMessage(null) { EmlLink = WriteEml(m_Server.Folder, "html", "From: a@example.com\r\nSubject: hi\r\nDate: " + Date + " (UTC)\r\nContent-Type: text/html; charset=iso-8859-1\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n<b>caf=E9</b>\r\n") };
            Assert.Equal("<b>café</b>\r\n", item.HtmlBody);
            Assert.Null(item.TextBody);
            Assert.Empty(item.Attachments);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), item.SendTime.ToUniversalTime());
            Assert.StartsWith("NoMessageId-", item.LinkId);
        }

        [Fact]
        public void Address_ParsesQuotedNamesAndBrackets()
        {
            var a = TestMailAddress.FromString("\"Doe, \"\"JD\"\"\" <jd@example.com>");
            Assert.Equal("Doe, \"JD\" jd@example.com", a.DisplayName + " " + a.Address);
            Assert.Equal("x@example.com", TestMailAddress.FromString("Mr X [x@example.com]").Address);
            Assert.Throws<FormatException>(() => TestMailAddress.FromString("not an address"));
        }

        [Fact]
        public void Address_ListSplitsOnlyBetweenAddresses()
        {
            var list = TestMailAddress.FromStringList("Doe, John <jd@example.com>; b@example.com, \"Smith; Ann\" <as@example.com>,Name <bogus>");
            Assert.Equal(new[] { "Doe, John/jd@example.com", "/b@example.com", "Smith; Ann/as@example.com" }, list.Select(a => a.DisplayName + "/" + a.Address));
            Assert.Empty(TestMailAddress.FromStringList(""));
        }
    }
}
