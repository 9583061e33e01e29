// Stand-in for the host's NetworkLayer library: the URLs of the recipients and an FTP client that
// transfers through System.Net.FtpWebRequest.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using LoadResources;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// URL "proto://[user[:password]@]host[:port]/path".
    /// </summary>
    public class VNWURL
    {
        private static readonly Regex _Format = new Regex(@"^(?<protocol>[^:/]+)://((?<user>[^:/@]*)(:(?<password>[^/]*))?@)?(?<host>[^/]*)/?(?<path>.*)$");

        public string Protocol { get; private set; }

        public string User { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// L'hôte, suivi de ":port" quand l'URL en donne un.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Le chemin, sans le '/' de tête.
        /// </summary>
        public string Path { get; private set; }

        public static VNWURL FromString(string url)
        {
            Match match = _Format.Match(url);
            if (!match.Success)
            {
                throw new FormatException(LoadPack.StringFormat("URL invalide : {0}", url));
            }

            return new VNWURL
            {
                Protocol = match.Groups["protocol"].Value.ToLowerInvariant(),
                User = match.Groups["user"].Value,
                Password = match.Groups["password"].Value,
                Host = match.Groups["host"].Value,
                Path = match.Groups["path"].Value,
            };
        }

        /// <summary>
        /// L'URL, le mot de passe masqué.
        /// </summary>
        public string ToSecureString()
        {
            string credentials = User == "" ? "" : User + (Password == "" ? "" : ":****") + "@";
            return Protocol + "://" + credentials + Host + "/" + Path;
        }
    }

    public class FtpProgressEventArgs : EventArgs
    {
        public FtpProgressEventArgs(int percentProgress)
        {
            PercentProgress = percentProgress;
        }

        public int PercentProgress { get; }
    }

    /// <summary>
    /// Client FTP sur le dossier de URL ; ftps et pftps passent en SSL.
    /// </summary>
    public class FtpClient
    {
        private readonly IWebProxy _Proxy;

        public FtpClient(IWebProxy proxy)
        {
            _Proxy = proxy;
        }

        public VNWURL URL { get; set; }

        public event EventHandler<FtpProgressEventArgs> UploadProgress;

        /// <summary>
        /// Se connecte avec l'utilisateur et le mot de passe de l'URL, en listant son dossier.
        /// </summary>
        public void Login(ProgressTraitment progress)
        {
            progress.CancelCheck();
            Request(WebRequestMethods.Ftp.ListDirectory, "").GetResponse().Close();
        }

        public void DeleteRemoteFile(ProgressTraitment progress, string name)
        {
            progress.CancelCheck();
            Request(WebRequestMethods.Ftp.DeleteFile, name).GetResponse().Close();
        }

        public void Upload(ProgressTraitment progress, string localFile, string remoteName)
        {
            FtpWebRequest request = Request(WebRequestMethods.Ftp.UploadFile, remoteName);
            using (FileStream source = File.OpenRead(localFile))
            {
                request.ContentLength = source.Length;
                using (Stream target = request.GetRequestStream())
                {
                    var buffer = new byte[65536];
                    long sent = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        progress.CancelCheck();
                        target.Write(buffer, 0, read);
                        sent += read;
                        UploadProgress?.Invoke(this, new FtpProgressEventArgs((int)(sent * 100 / source.Length)));
                    }
                }
            }
            request.GetResponse().Close();
        }

        /// <summary>
        /// Chaque requête ferme sa connexion (KeepAlive désactivé) : il ne reste que l'URL à oublier.
        /// </summary>
        public void Close()
        {
            URL = null;
        }

        private FtpWebRequest Request(string method, string name)
        {
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + URL.Host + "/" + URL.Path + Uri.EscapeDataString(name));
            request.Method = method;
            request.Proxy = _Proxy;
            request.KeepAlive = false;
            request.EnableSsl = URL.Protocol == "ftps" || URL.Protocol == "pftps";
            if (URL.User != "")
            {
                request.Credentials = new NetworkCredential(URL.User, URL.Password);
            }
            return request;
        }
    }
}
