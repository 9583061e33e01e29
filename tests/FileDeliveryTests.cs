using System.Collections.Generic;
using System.IO;
using System.Linq;
using example;
using RepGestionBase;
using Xunit;

namespace tests
{
    public class FileDeliveryTests
    {
        private readonly ContexteReplicateur _Ctx = TestContext.Create();
        private readonly string _Folder = TestContext.NewFolder();

        [Fact]
        public void AttachmentsAndLinkedResourcesLandInTheFolderUnderTheirNames()
        {
            var msg = new UMessage
            {
                Attachements = new[] { TestContext.Attach(_Ctx, "a.txt"), TestContext.Attach(_Ctx, "b.txt") },
                LinkedResources = new[] { TestContext.Attach(_Ctx, "logo.png") },
            };

            Assert.Empty(Host.Deliver(_Ctx, msg, new[] { "file://" + _Folder }));
            Assert.Equal(new[] { "a.txt", "b.txt", "logo.png" }, Directory.GetFiles(_Folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("b.txt", File.ReadAllText(Path.Combine(_Folder, "b.txt")));
        }

        [Fact]
        public void AMissingFolderBouncesPermanentAndAnExistingFileTemporary()
        {
            File.WriteAllText(Path.Combine(_Folder, "a.txt"), "old");
            string missing = Path.Combine(_Folder, "missing");
            var msg = new UMessage { Attachements = new[] { TestContext.Attach(_Ctx, "a.txt") } };

            Dictionary<string, bool> temporary = Host.Deliver(_Ctx, msg, new[] { missing, _Folder }).ToDictionary(b => b.Recipients.Single(), b => b.Temporary);

            Assert.False(temporary[missing]);
            Assert.True(temporary[_Folder]);
            Assert.Equal("old", File.ReadAllText(Path.Combine(_Folder, "a.txt")));
        }

        [Fact]
        public void ANameLeavingTheFolderBouncesPermanentAndWritesNothingOutside()
        {
            string inner = Path.Combine(_Folder, "inner");
            Directory.CreateDirectory(inner);
            var file = TestContext.Attach(_Ctx, "x");
            file.Name = "../x";

            UMessage.Bouncing bouncing = Assert.Single(Host.Deliver(_Ctx, new UMessage { Attachements = new[] { file } }, new[] { inner }));

            Assert.False(bouncing.Temporary);
            Assert.Empty(Directory.GetFiles(_Folder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void EachHandlerMatchesItsOwnRecipientForms()
        {
            var forms = new Dictionary<string, string[]>
            {
                ["file"] = new[] { "file:///tmp/out", "/tmp/out", @"C:\out" },
                ["ftp"] = new[] { "ftp://h/in/", "ftps://h/", "pftp://h/", "pftps://h/", "sftp://h/", "sftps://h/" },
                ["mail"] = new[] { "mail://a@b.org", "mailto://a@b.org", "B <b@b.org>" },
            };
            var handlers = Host.FindHandlers();

            foreach (var form in forms.SelectMany(f => f.Value.Select(recipient => new { ID = f.Key, Recipient = recipient })))
            {
                Assert.Equal(new[] { form.ID }, handlers.Where(h => h.Match(form.Recipient)).Select(h => h.ID));
            }
        }
    }
}
