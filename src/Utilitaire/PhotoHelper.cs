using EmbeddedHttpServer.Core;
using IOLicence;
using RepClient.Api;
using RepClient.Api.Entities.Publics;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using TemplateObjet.API;
using System.Threading.Tasks;
using System.Text;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Helper pour les photos.
    /// </summary>
    public class PhotoHelper
    {
        private static readonly object _MediaFileBuildSync = new object();
        private PhotoHelper _Original;
        private long _NoPhoto;
        private string _BasePath;
        private string _PhotoPath;
        private string _PhotoFilename;
        private PhotoSize _PhotoSize;
        private Size? _ResolvedPhotoSize;

        /// <summary>
        /// Version de la photo la plus importate possible.
        /// </summary>
        public PhotoHelper Original => _Original;


        /// <summary>
        /// Le répertoire de la photo pour le type actuel.
        /// </summary>
        public string PhotoPath
        {
            get
            {
                if (_PhotoPath == null)
                {
                    _PhotoPath = GetPhotoPathFor(_PhotoSize);
                }

                return _PhotoPath;
            }
        }

        /// <summary>
        /// Le type de la photo actuel.
        /// </summary>
        public PhotoSize PhotoSize => _PhotoSize;

        /// <summary>
        /// Taille de la photo.
        /// </summary>
        public Size Size
        {
            get
            {
                if (!_ResolvedPhotoSize.HasValue)
                {
                    _ResolvedPhotoSize = GetSizeFromType(_PhotoSize);
                }

                return _ResolvedPhotoSize.Value;
            }
        }

        /// <summary>
        /// Le nom sans extension du fichier.
        /// </summary>
        public string BaseName => _NoPhoto.ToString();

        /// <summary>
        /// Le nom du fichier pour la version spécifiée de la photo.
        /// </summary>
        public string PhotoFilename
        {
            get
            {
                if (_PhotoFilename == null)
                {
                    var dir = PhotoPath;
                    // If several files share the base name with different extensions, the last one
                    // enumerated is kept. The result is cached once it is found. If nothing
                    // matches, it stays null and the folder is scanned again on the next read.
                    foreach (string candidate in Directory.EnumerateFiles(dir, BaseName + ".*"))
                    {
                        // EnumerateFiles already returns paths that start with dir. Path.Combine
                        // therefore gives back candidate unchanged.
                        _PhotoFilename = Path.Combine(dir, candidate);
                    }
                }

                return _PhotoFilename;
            }
        }

        /// <summary>
        /// Vrai si cette photo existe.
        /// </summary>
        public bool Exists => PhotoFilename != null;

        /// <summary>
        /// Vrai si cette photo est la photo originale.
        /// </summary>
        public bool IsOriginal
        {
            get { return _PhotoSize == PhotoSize.Original; }
        }


        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="ctx">Contexte Réplicateur</param>
        /// <param name="noPhoto">No photo</param>
        /// <param name="photoSize">si null la valeur est fixé a ParamsDiversLocalPhotoSize</param>
        public PhotoHelper(ContexteReplicateur ctx, long noPhoto, PhotoSize? photoSize = null)
        {
            _NoPhoto = noPhoto;
            _BasePath = ctx.Daemon.Config.ZonePath;

            // Without an explicit size, the size comes from the user parameter
            // ParamsDiversLocalPhotoSize, cast straight to PhotoSize.
            if (photoSize != null) _PhotoSize = (PhotoSize)photoSize;
            else _PhotoSize = (PhotoSize)ctx.UserParams.GetInt32("ParamsDiversLocalPhotoSize");

            // An Original-sized instance points to itself. Any other size builds a second helper
            // for the Original size, and the recursion stops after that one level.
            _Original = _PhotoSize != PhotoSize.Original ? new PhotoHelper(ctx, noPhoto, PhotoSize.Original) : this;
        }

        private Size GetSizeFromType(PhotoSize type)
        {
            switch (type)
            {
                case PhotoSize.Size64:
                    return new Size(64, 64);
                case PhotoSize.Size128:
                    return new Size(128, 128);
                case PhotoSize.Size256:
                    return new Size(256, 256);
                case PhotoSize.Size512:
                    return new Size(512, 512);
                case PhotoSize.Size1024:
                    return new Size(1024, 1024);
                default:
                    // Original, and any value not listed above, is bounded at 8192x8192.
                    int maxDimension = 8192;
                    return new Size(maxDimension, maxDimension);
            }
        }

        /// <summary>
        /// DOIT ÊTRE APPELÉ EN PREMIER LORS DE LA CRÉATION D'UNE PHOTO DANS POLARIS
        /// Crée le répertoire de la photo pour le type actuel.
        /// </summary>
        private string GetPhotoPathFor(PhotoSize type)
        {
            Size size = GetSizeFromType(type);
            string mediaPath;

            if (type != PhotoSize.Original)
            {
                // Sized copies go under web-cache/medias/photos/<W>x<H>, for example
                // .../web-cache/medias/photos/256x256. Originals go under medias/photos.
                mediaPath = Path.Combine(_BasePath, "web-cache", "medias", "photos", size.Width + "x" + size.Height);
            }
            else
            {
                mediaPath = Path.Combine(_BasePath, "medias", "photos");
            }

            // Each digit of the photo number becomes one folder level. For example, photo 4071 is
            // stored under .../4/0/7/1/4071.<ext>.
            foreach(char c in _NoPhoto.ToString())
            {
                mediaPath = Path.Combine(mediaPath, c.ToString());
            }

            // Each call creates the folder as a side effect. This is why PhotoPath, PhotoFilename
            // and Delete can all create empty directories.
            if (!Directory.Exists(mediaPath))
            {
                Directory.CreateDirectory(mediaPath);
            }

            return mediaPath;
        }

        /// <summary>
        /// Supprime toutes les variantes existantes de cette photo.
        /// </summary>
        public void Delete()
        {
            // This runs through every PhotoSize value, so Original is included along with every
            // cached size.
            foreach (PhotoSize size in Enum.GetValues(typeof(PhotoSize)))
            {
                string sizedPath = GetPhotoPathFor(size);

                foreach (string candidate in Directory.EnumerateFiles(sizedPath, BaseName + ".*"))
                {
                    string file = Path.Combine(sizedPath, candidate);
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Rappatrie la photo stockée en BD dans le systeme de fichiers.
        /// Cette méthode vérifie si la photo existe déjà et la supprime avant si elle existe.
        /// </summary>
        /// <param name="ctx">Contexte</param>
        /// <param name="data">Donnée fournie. Si null la donnée est lu depuis la base adéquat</param>
        /// <returns>Le chemin du fichier image</returns>
        public string RappatriementDepuisBase(ContexteMetier ctx, string data = null, bool TriggerOFF = false)
        {
            if (data == null)
            {
                ctx.SQLReader($"SELECT data FROM photo WHERE no_photo = {_NoPhoto}", row =>
                {
                    data = row.DataReader.GetString(0);
                });
            }

            // An empty string is how the database marks the photo as already moved to disk. In
            // that case nothing is written and the method returns null.
            if (data != "" && data != null)
            {
                // Existing variants of every size are removed before the new original is written.
                // This keeps thumbnails from staying behind for a different image.
                Delete();

                byte[] bytes = Convert.FromBase64String(data);
                // The image is decoded only to learn its format. The file is written from the raw
                // decoded bytes, not re-encoded.
                using (Image image = Image.FromStream(new MemoryStream(bytes)))
                {
                    string ext = ".jpg";
                    ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(x => x.FormatID == image.RawFormat.Guid);
                    if (codec != null)
                    {
                        // FilenameExtension holds a list such as "*.JPG;*.JPEG;*.JPE;*.JFIF".
                        // Taking the first entry, dropping the "*" and lowercasing gives ".jpg".
                        // If no encoder matches the format, ".jpg" is kept.
                        ext = codec.FilenameExtension.Split(';').Select(f => f.Substring(1).ToLower()).First();
                    }

                    string path = Path.Combine(Original.PhotoPath, Original.BaseName + ext);
                    using (FileStream fs = File.Create(path))
                    {
                        fs.Write(bytes, 0, bytes.Length);
                    }

                    if (TriggerOFF)
                    {
                        ctx.Transaction(true);
                        try
                        {
                            // The user triggers are turned off and on again inside the same
                            // transaction as the UPDATE. This way the reset of data does not fire
                            // them, and a failure rolls back all three statements together.
                            ctx.SQLReader("ALTER TABLE photo DISABLE TRIGGER USER");

                            //On indique que ce traitement est terminé
                            ctx.SQLReader($"UPDATE photo SET data = '' WHERE no_photo = {_NoPhoto}");

                            ctx.SQLReader("ALTER TABLE photo ENABLE TRIGGER USER");

                            ctx.Commit();
                        }
                        catch
                        {
                            ctx.RollBack();
                            throw;
                        }
                    }
                    else
                    {
                        //On indique que ce traitement est terminé
                        ctx.SQLReader($"UPDATE photo SET data = '' WHERE no_photo = {_NoPhoto}");
                    }

                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Rappatrie la photo stockée dans le service de backup sécurisé.
        /// </summary>
        /// <param name="ctx">Contexte Réplicateur</param>
        /// <param name="securedBackupCodeService">Service de backup sécurisé</param>
        /// <returns>Le chemin du fichier</returns>
        public async Task<string> DownloadPhotoFromBackupServiceAsync(ContexteReplicateur ctx, string securedBackupCodeService)
        {
            try
            {
                var actualClient = RepClient.Api.ApiClientsManager.HttpClient;

                using (HttpResponseMessage response = await actualClient.GetAsync($"https://extranet.vendor.example/polaris-backup/{securedBackupCodeService}/{Sha1Hash.HexaHash(Encoding.UTF8.GetBytes(securedBackupCodeService + "/polaris/" + ctx.IOLicence.LicenceID))}/photos/{_NoPhoto}").ConfigureAwait(false))
                {
                    // A 404 means the backup has no copy of the photo. It is logged and returns
                    // null instead of throwing.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        ctx.Logs.Warning($"La photo {_NoPhoto} est absente de la sauvegarde sécurisée !");
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // The response body becomes the exception message, which is then wrapped
                        // with the photo number below.
                        throw new Exception(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }

                    // Local variants are deleted only after a successful status, so a failed
                    // request leaves the existing files in place.
                    Delete();

                    using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        string extension = ".jpg";
                        if (response.Content.Headers.Contains("Content-Disposition"))
                        {
                            foreach (string value in response.Content.Headers.GetValues("Content-Disposition"))
                            {
                                // If there are several Content-Disposition values, the last one
                                // wins. Without this header, ".jpg" is used. A quoted file name
                                // keeps its quotes in FileName.
                                extension = Path.GetExtension(System.Net.Http.Headers.ContentDispositionHeaderValue.Parse(value).FileName?.Trim('"'));
                            }
                        }

                        string filename = Path.Combine(Original.PhotoPath, Original.BaseName) + extension;
                        // OpenWrite does not truncate an existing file. It is preceded by Delete
                        // so the target starts out absent.
                        using (FileStream dst = File.OpenWrite(filename))
                        {
                            await src.CopyToAsync(dst).ConfigureAwait(false);
                        }

                        return filename;
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception($"Erreur lors du téléchargement de la photo {_NoPhoto} depuis le service de Backup {securedBackupCodeService}", e);
            }
        }

        /// <summary>
        /// Retourne le nom du fichier de la photo spécifiée. S'assure que tous les fichiers sont présents.
        /// </summary>
        /// <param name="ctx">Contexte Réplicateur</param>
        public string GetSafePhotoFilename(ContexteReplicateur ctx)
        {
            // On vérifie si le fichier est déjà présent sur l'hôte si oui on ne fait rien
            string result = PhotoFilename;
            if (result == null)
            {
                // All instances share one static lock, so only one photo file is built at a time.
                // PhotoFilename is read again inside the lock because another thread may have
                // written the file while this one was waiting.
                lock (_MediaFileBuildSync)
                {
                    // re-read du filename thread-safe version
                    result = PhotoFilename;
                    // On double check qu'il n'est toujours pas présent au cas où...
                    if (result == null)
                    {
                        // Si la photo n'existe pas on propose rien en l'état
                        // A photo with no row in the database never gets a file, even if a parent
                        // or backup copy exists.
                        if (ctx.SqlQueryScalar($"SELECT COUNT(*) FROM photo WHERE no_photo = {_NoPhoto}", 0) < 1)
                            return null;

                        // Si l'original est là on lit dans sa dimension
                        string file = Original.PhotoFilename;
                        // Only a top-level replicator moves data from its own database. Other
                        // replicators ask the parent service instead.
                        if (file == null && ctx.Daemon.IsTLR)
                        {
                            // On tente un rappatriement si le réplicateur est au TopLevel
                            file = RappatriementDepuisBase(ctx);
                        }

                        if (file != null)
                        {
                            // Si demandé on en resize une version
                            if (IsOriginal)
                            {
                                result = file;
                            }
                            else
                            {
                                result = Path.Combine(PhotoPath, BaseName + Path.GetExtension(file));
                                // Utilisation d'un mécanisme d'attente en cas de slow ET de requêtes concurrentes
                                int attempt = 30;
                                // This gives up to 30 tries with a one-second cancelable pause
                                // after each sharing violation, so roughly 30 seconds at most.
                                // When BuildThumbnail succeeds, attempt is set to 0, which ends
                                // the loop. If every try fails, the loop ends quietly, and the
                                // final File.Exists check decides the result.
                                while (attempt-- > 0)
                                {
                                    try
                                    {
                                        HttpResource.BuildThumbnail(file, result, Size);
                                        attempt = 0;
                                    }
                                    catch (IOException e)
                                    {
                                        // The loop only waits when the failure is a sharing
                                        // violation on the file. Any other IO error is rethrown at
                                        // once instead of being retried.
                                        if (e.HResult == unchecked((int)0x80070020)) // ERROR_SHARING_VIOLATION
                                        {
                                            ctx.ProgressTraitment.CancelableSleep(1000);
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                        // Sinon on la télécharge via l'API et on stocke le résultat dans le disque.
                        // Si la requête ne donne rien, on continue tout de même.
                        else if (!ctx.Daemon.IsTLR)
                        {
                            using (ctx.Logs.Do("Téléchargement de la photo n°{0} (taille {1}) auprès du service parent", _NoPhoto, _PhotoSize))
                            {
                                try
                                {
                                    RestJsonApiArgs args = new RestJsonApiArgs().WantXferInfo();

                                    using (MemoryStream photoStream = new MemoryStream())
                                    {
                                        ctx.Logs.DoStep("Attente canal");
                                        // The static
                                        // MetierSequencePhoto._DownloadPhotoFromParentSync gate
                                        // limits downloads from the parent. It is released in the
                                        // finally block, so the 404 early return and any exception
                                        // both free it.
                                        MetierSequencePhoto._DownloadPhotoFromParentSync.WaitOne();
                                        try
                                        {
                                            try
                                            {
                                                ctx.Logs.DoStep("Rappatriement");
                                                ctx.APIs.GetApi<ClientFiles>().MediaGetPhoto(a =>
                                                {
                                                    a.ResponseStream.CopyTo(photoStream);
                                                }, _NoPhoto, _PhotoSize, default, args);
                                            }
                                            catch (WebException webException)
                                            {
                                                // Cas où le serveur n'a pas la photo
                                                HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;
                                                if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                                                {
                                                    ctx.Logs.Warning(webException, "la photo n°{0} n'existe pas sur le service superviseur", _NoPhoto);
                                                    // A photo missing on the parent returns null. It is
                                                    // not treated as an error.
                                                    return null;
                                                }

                                                throw;
                                            }
                                        }
                                        finally
                                        {
                                            MetierSequencePhoto._DownloadPhotoFromParentSync.Release();
                                        }

                                        // Sauvegarde si photo récupérée
                                        if (photoStream.Length > 0)
                                        {
                                            photoStream.Seek(0, SeekOrigin.Begin);

                                            // The extension comes from the response content type
                                            // reported through WantXferInfo.
                                            result = Path.Combine(PhotoPath, BaseName) + "." + HttpResource.GetExtensionFromContentType(args.XferInfo.ContentType);
                                            using (Stream fileStream = File.Create(result))
                                            {
                                                ctx.ProgressTraitment.Copy(photoStream, fileStream);
                                            }
                                        }
                                    }
                                }
                                catch (TemplateObjet.API.ApiException ex)
                                {
                                    ctx.Logs.Warning(ex, "impossible de télécharger la photo n°{0} depuis le service superviseur", _NoPhoto);
                                    // This returns an empty string rather than null, and it skips
                                    // the final File.Exists check. Callers can tell this failure
                                    // apart from a photo that is simply missing.
                                    return "";
                                }
                            }
                        }
                    }
                }
            }

            // Every path that reaches this line returns either an existing file or null.
            return result != null && File.Exists(result) ? result : null;
        }
    }
}
