// Stand-ins for small host libraries: RepMetier.Ressources, LoadResources, EmbeddedHttpServer.Core,
// IOLicence, RepCommon and RepGestionSQL.
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using LoadResources;

namespace RepMetier.Ressources
{
    /// <summary>
    /// Exception dont le message passe par le pack de langue.
    /// </summary>
    public class LException : Exception
    {
        public LException(string message)
            : base(LoadPack.Translate(message))
        { }
    }
}

namespace LoadResources
{
    /// <summary>
    /// Pack de langue. Les textes sources sont en français, la langue livrée : ils sont rendus tels
    /// quels.
    /// </summary>
    public static class LoadPack
    {
        public static string Translate(string text)
        {
            return text;
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(Translate(format), args);
        }

        public static string ProductVersionToString()
        {
            return typeof(LoadPack).Assembly.GetName().Version.ToString();
        }
    }
}

namespace EmbeddedHttpServer.Core
{
    public static class HttpResource
    {
        /// <summary>
        /// Écrit dans target l'image source réduite pour tenir dans size, proportions gardées,
        /// au format que donne l'extension de target.
        /// </summary>
        public static void BuildThumbnail(string source, string target, Size size)
        {
            using (Image image = Image.FromFile(source))
            {
                double scale = Math.Min(1, Math.Min((double)size.Width / image.Width, (double)size.Height / image.Height));
                using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    string pattern = "*" + Path.GetExtension(target).ToUpperInvariant();
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FilenameExtension.Split(';').Contains(pattern));
                    thumbnail.Save(target, codec != null ? new ImageFormat(codec.FormatID) : image.RawFormat);
                }
            }
        }

        /// <summary>
        /// L'extension, sans point, d'un type de contenu : "image/png" donne "png".
        /// </summary>
        public static string GetExtensionFromContentType(string contentType)
        {
            string mime = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == mime);
            return codec != null ? codec.FilenameExtension.Split(';')[0].TrimStart('*', '.').ToLowerInvariant() : mime.Substring(mime.IndexOf('/') + 1);
        }
    }
}

namespace IOLicence
{
    public class Licence
    {
        public Licence(string licenceID)
        {
            LicenceID = licenceID;
        }

        public string LicenceID { get; }
    }
}

namespace RepCommon
{
    public static class Sha1Hash
    {
        public static string HexaHash(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }
    }
}

namespace RepGestionSQL
{
    /// <summary>
    /// Ligne courante d'une lecture SQL.
    /// </summary>
    public class SQLRow
    {
        public SQLRow(IDataReader dataReader)
        {
            DataReader = dataReader;
        }

        public IDataReader DataReader { get; }
    }
}
