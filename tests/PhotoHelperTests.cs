using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using norroZo.Utilitaire;
using RepClient.Api.Entities.Publics;
using RepGestionBase;
using Xunit;

namespace tests
{
    /// <summary>
    /// Photo files, with the database, the parent service and the backup service that ./test.sh
    /// starts; the services serve the files of ServicesRoot.
    /// </summary>
    public class PhotoHelperTests
    {
        private const string ServicesRoot = "/tmp/norroZo";

        private static byte[] MakeImage(ImageFormat format)
        {
            using (var bitmap = new Bitmap(300, 200))
            using (var stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        private static void SetRow(long no, string data)
        {
            TestContext.Sql("INSERT INTO photo VALUES (@p0, @p1) ON CONFLICT (no_photo) DO UPDATE SET data = EXCLUDED.data", no, data);
        }

        private static string Data(ContexteReplicateur ctx, long no)
        {
            return ctx.SqlQueryScalar("SELECT data FROM photo WHERE no_photo = " + no, (string)null);
        }

        [Fact]
        public void OnATopLevelReplicatorThePhotoMovesFromTheDatabaseAndGivesThumbnails()
        {
            var ctx = TestContext.Create("IsTLR", "true", "ParamsDiversLocalPhotoSize", "2");
            byte[] png = MakeImage(ImageFormat.Png);
            SetRow(9001, Convert.ToBase64String(png));

            string thumbnail = new PhotoHelper(ctx, 9001).GetSafePhotoFilename(ctx);
            string original = new PhotoHelper(ctx, 9001, PhotoSize.Original).GetSafePhotoFilename(ctx);

            Assert.Equal(Path.Combine(ctx.Daemon.Config.ZonePath, "medias", "photos", "9", "0", "0", "1", "9001.png"), original);
            Assert.Equal(png, File.ReadAllBytes(original));
            Assert.Equal("", Data(ctx, 9001));
            Assert.Equal(Path.Combine(ctx.Daemon.Config.ZonePath, "web-cache", "medias", "photos", "128x128", "9", "0", "0", "1", "9001.png"), thumbnail);
            using (Image image = Image.FromFile(thumbnail))
            {
                Assert.Equal(new Size(128, 85), image.Size);
            }
        }

        [Fact]
        public void TriggerOffKeepsTheUserTriggersFromFiring()
        {
            var ctx = TestContext.Create();
            TestContext.Sql("CREATE OR REPLACE FUNCTION photo_test_trigger() RETURNS trigger AS $$ BEGIN IF NEW.no_photo = 9002 AND NEW.data = '' THEN NEW.data := 'fired'; END IF; RETURN NEW; END $$ LANGUAGE plpgsql");
            TestContext.Sql("CREATE OR REPLACE TRIGGER photo_test BEFORE UPDATE ON photo FOR EACH ROW EXECUTE FUNCTION photo_test_trigger()");
            string data = Convert.ToBase64String(MakeImage(ImageFormat.Png));

            foreach (bool triggerOff in new[] { false, true })
            {
                SetRow(9002, data);
                Assert.NotNull(new PhotoHelper(ctx, 9002, PhotoSize.Original).RappatriementDepuisBase(ctx, null, triggerOff));
                Assert.Equal(triggerOff ? "" : "fired", Data(ctx, 9002));
            }
        }

        [Fact]
        public void OtherReplicatorsDownloadFromTheParent()
        {
            var ctx = TestContext.Create("IsTLR", "false");
            byte[] jpeg = MakeImage(ImageFormat.Jpeg);
            Directory.CreateDirectory(Path.Combine(ServicesRoot, "parent/medias/photos/Size256"));
            File.WriteAllBytes(Path.Combine(ServicesRoot, "parent/medias/photos/Size256/9003.jpg"), jpeg);
            SetRow(9003, "");
            SetRow(9004, "");

            string file = new PhotoHelper(ctx, 9003, PhotoSize.Size256).GetSafePhotoFilename(ctx);

            Assert.Equal(Path.Combine(ctx.Daemon.Config.ZonePath, "web-cache", "medias", "photos", "256x256", "9", "0", "0", "3", "9003.jpg"), file);
            Assert.Equal(jpeg, File.ReadAllBytes(file));
            Assert.Null(new PhotoHelper(ctx, 9004, PhotoSize.Size256).GetSafePhotoFilename(ctx));
        }

        [Fact]
        public async Task TheBackupServiceGivesTheOriginal()
        {
            var ctx = TestContext.Create();
            byte[] png = MakeImage(ImageFormat.Png);
            File.WriteAllBytes(Path.Combine(ServicesRoot, "backup/9006.png"), png);
            File.Delete(Path.Combine(ServicesRoot, "backup/9007.png"));

            string file = await new PhotoHelper(ctx, 9006, PhotoSize.Size64).DownloadPhotoFromBackupServiceAsync(ctx, "CODE");

            Assert.Equal(Path.Combine(ctx.Daemon.Config.ZonePath, "medias", "photos", "9", "0", "0", "6", "9006.png"), file);
            Assert.Equal(png, File.ReadAllBytes(file));
            Assert.Null(await new PhotoHelper(ctx, 9007).DownloadPhotoFromBackupServiceAsync(ctx, "CODE"));
        }

        [Fact]
        public void DeleteRemovesEverySizeAndANumberWithoutRowHasNoFile()
        {
            var ctx = TestContext.Create("IsTLR", "true");
            SetRow(9008, Convert.ToBase64String(MakeImage(ImageFormat.Png)));
            TestContext.Sql("DELETE FROM photo WHERE no_photo = 9009");
            string[] files = { new PhotoHelper(ctx, 9008, PhotoSize.Original).GetSafePhotoFilename(ctx), new PhotoHelper(ctx, 9008, PhotoSize.Size64).GetSafePhotoFilename(ctx) };

            new PhotoHelper(ctx, 9008).Delete();

            Assert.All(files, f => Assert.False(File.Exists(f)));
            Assert.Null(new PhotoHelper(ctx, 9009, PhotoSize.Original).GetSafePhotoFilename(ctx));
        }
    }
}
