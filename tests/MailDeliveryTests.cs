using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using example;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using RepGestionBase;
using Xunit;

namespace tests
{
    /// <summary>
    /// Mail delivery through the SMTP gateway that ./test.sh starts; its mails land in MailDir.
    /// </summary>
    public class MailDeliveryTests
    {
        private const string MailDir = "/tmp/norroZo/mail/new";
        private readonly string _Subject = Guid.NewGuid().ToString("N");

        public MailDeliveryTests()
        {
            const string shop = "INSERT INTO magasin VALUES (@p0, @p1, @p2) ON CONFLICT (no_magasin) DO UPDATE SET nom = EXCLUDED.nom, mail1 = EXCLUDED.mail1";
            TestContext.Sql(shop, 901, "Boutique test", "shop@example.org");
            TestContext.Sql(shop, 902, "Boutique sans adresse", "");
            TestContext.Sql("INSERT INTO profil VALUES (@p0, @p1, @p2) ON CONFLICT (no_profil) DO UPDATE SET utilisateur = EXCLUDED.utilisateur, email = EXCLUDED.email", "u901", "jean dupont", "jean@example.org");
        }

        private string[] Mails()
        {
            return Directory.GetFiles(MailDir).Select(File.ReadAllText).Where(m => m.Contains("Subject: " + _Subject)).ToArray();
        }

        private static string Header(string mail, string name)
        {
            return Regex.Match(mail, "^" + name + ": (.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        }

        [Fact]
        public void TwelveRecipientsGiveTwoMailsFromTheShopReplyingToTheUser()
        {
            var ctx = TestContext.Create("No_Magasin", "901");
            var msg = new UMessage { Subject = _Subject, BigBody = "Bonjour", Sender = "u901", Attachements = new[] { TestContext.Attach(ctx, "a.txt") } };

            var bouncing = Assert.Single(Host.Deliver(ctx, msg, Enumerable.Range(0, 12).Select(i => $"r{i}@example.org").Append("mail://jean dupont").ToList()));
            Assert.False(bouncing.Temporary);
            Assert.Equal(new[] { "mail://jean dupont" }, bouncing.Recipients);

            string[] mails = Mails();
            Assert.Equal(new[] { 2, 10 }, mails.Select(m => Header(m, "X-RcptTo").Split(',').Length).OrderBy(n => n));
            Assert.All(mails, m =>
            {
                Assert.Equal("\"Jean Dupont via BOUTIQUE TEST\" <shop@example.org>", Header(m, "From"));
                Assert.Equal("\"Jean Dupont\" <jean@example.org>", Header(m, "Reply-To"));
                Assert.Contains("filename=a.txt", m);
            });
        }

        [Fact]
        public void AnHtmlBodyCarriesItsLinkedResourceAsARelatedPart()
        {
            var ctx = TestContext.Create("No_Magasin", "901");
            var msg = new UMessage { Subject = _Subject, BigBody = "<img src=\"cid:logo.png\">", BigBodyIsHTML = true, LinkedResources = new[] { TestContext.Attach(ctx, "logo.png") } };

            Assert.Empty(Host.Deliver(ctx, msg, new[] { "a@example.org" }));

            string mail = Assert.Single(Mails());
            Assert.Matches(new Regex("multipart/related(.|\n)*content-id: <logo.png>", RegexOptions.IgnoreCase), mail);
        }

        [Fact]
        public void AnEmailUrlGivesTheGatewayAndTheSender()
        {
            var ctx = TestContext.Create("No_Magasin", "902", "SmtpHost", "");
            var msg = new UMessage { Subject = _Subject, BigBody = "Bonjour", SystemName = "robot", FTP_URL = VNWURL.FromString("email://user:pw@127.0.0.1:2525/robot@example.org") };

            Assert.Empty(Host.Deliver(ctx, msg, new[] { "mailto://a@example.org" }));

            Assert.Equal("\"ROBOT@EXAMPLE.ORG\" <robot@example.org>", Header(Assert.Single(Mails()), "From"));
            // The next message of the same daemon has no gateway again.
            Assert.Contains("Passerelle mail non renseignée", Assert.Single(Host.Deliver(ctx, new UMessage { Subject = _Subject }, new[] { "a@example.org" })).Error.Message);
        }

        [Fact]
        public void WithoutAGatewayOrAShopAddressEveryRecipientBouncesTemporary()
        {
            var cases = new[]
            {
                new { Ctx = TestContext.Create("No_Magasin", "901", "SmtpHost", ""), Error = "Passerelle mail non renseignée" },
                new { Ctx = TestContext.Create("No_Magasin", "902"), Error = "n'a pas d'adresse mail" },
            };
            foreach (var c in cases)
            {
                var bouncing = Assert.Single(Host.Deliver(c.Ctx, new UMessage { Subject = _Subject }, new[] { "a@example.org", "b@example.org" }));
                Assert.True(bouncing.Temporary);
                Assert.Equal(new[] { "a@example.org", "b@example.org" }, bouncing.Recipients);
                Assert.Contains(c.Error, bouncing.Error.Message);
            }
            Assert.Empty(Mails());
        }

        [Fact]
        public void AddressHelpersReadBothNameFormsPrefixesAndLists()
        {
            Assert.Equal("jean@example.org", UMessageMAIL.ExtractEmail("Jean <Jean@Example.org>"));
            Assert.Equal("Jean", UMessageMAIL.ExtractName("Jean<jean@example.org>"));
            Assert.Equal("Jean", UMessageMAIL.GetMailAddress("jean@example.org (Jean)").DisplayName);
            Assert.Equal("jean@example.org", UMessageMAIL.GetMailAddress("jean@example.org (Jean)").Address);
            Assert.Equal("defaut", UMessageMAIL.ExtractName("jean@example.org", "defaut"));
            Assert.Null(UMessageMAIL.GetMailAddress("pas une adresse"));

            var handler = new UMessageMAIL();
            Assert.Equal("a@example.org", handler.CleanRecipient("MAIL://a@example.org "));
            Assert.Equal("a@example.org", handler.CleanRecipient("mailto://a@example.org"));

            Assert.True(UMessageMAIL.IsMail("a@example.org; ;B@example.org"));
            Assert.False(UMessageMAIL.IsMail("a@example.org;b@example"));
        }
    }
}
