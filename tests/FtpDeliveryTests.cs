using System;
using System.IO;
using example;
using RepGestionBase;
using Xunit;

namespace tests
{
    /// <summary>
    /// FTP delivery to the server that ./test.sh starts, whose root is FtpRoot.
    /// </summary>
    public class FtpDeliveryTests
    {
        private const string FtpRoot = "/tmp/norroZo/ftp";
        private readonly ContexteReplicateur _Ctx = TestContext.Create();
        private readonly string _Folder = Guid.NewGuid().ToString("N");

        public FtpDeliveryTests()
        {
            Directory.CreateDirectory(Path.Combine(FtpRoot, _Folder));
        }

        [Fact]
        public void FilesAreUploadedIntoTheFolderReplacingThoseOfTheSameName()
        {
            File.WriteAllText(Path.Combine(FtpRoot, _Folder, "a.txt"), "old");
            var msg = new UMessage { Attachements = new[] { TestContext.Attach(_Ctx, "a.txt") }, LinkedResources = new[] { TestContext.Attach(_Ctx, "b.txt") } };

            Assert.Empty(Host.Deliver(_Ctx, msg, new[] { $"ftp://norrozo:norrozo@127.0.0.1:2121/{_Folder}" }));

            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(FtpRoot, _Folder, "a.txt")));
            Assert.Equal("b.txt", File.ReadAllText(Path.Combine(FtpRoot, _Folder, "b.txt")));
        }

        [Fact]
        public void AFailedLoginOrConnectionBouncesTemporary()
        {
            var msg = new UMessage { Attachements = new[] { TestContext.Attach(_Ctx, "a.txt") } };
            string[] recipients = { $"ftp://norrozo:wrong@127.0.0.1:2121/{_Folder}/", $"ftp://norrozo:norrozo@127.0.0.1:1/{_Folder}/" };

            var bouncings = Host.Deliver(_Ctx, msg, recipients);

            Assert.Equal(recipients, bouncings.ConvertAll(b => b.Recipients[0]));
            Assert.All(bouncings, b => Assert.True(b.Temporary));
            Assert.Empty(Directory.GetFiles(Path.Combine(FtpRoot, _Folder)));
        }
    }
}
