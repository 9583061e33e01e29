// Stand-in for the host's RepClient libraries: the clients of the parent service's API over HTTP,
// the photo sizes, and string helpers.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LoadResources;
using RepClient.Api.Entities.Publics;
using TemplateObjet.API;

namespace RepClient.Api
{
    public class ApiClientsManager
    {
        private readonly string _ParentServiceUrl;
        private readonly IWebProxy _Proxy;

        public ApiClientsManager(string parentServiceUrl, IWebProxy proxy)
        {
            _ParentServiceUrl = parentServiceUrl;
            _Proxy = proxy;
        }

        /// <summary>
        /// Client HTTP partagé ; le réglage BackupServiceUrl y remplace le schéma, l'hôte et le
        /// port des adresses demandées.
        /// </summary>
        public static HttpClient HttpClient { get; } = new HttpClient(new Redirection(ConfigurationManager.AppSettings["BackupServiceUrl"]));

        public T GetApi<T>()
        {
            return (T)Activator.CreateInstance(typeof(T), _ParentServiceUrl, _Proxy);
        }

        private class Redirection : DelegatingHandler
        {
            private readonly Uri _Target;

            public Redirection(string target)
                : base(new HttpClientHandler())
            {
                _Target = string.IsNullOrEmpty(target) ? null : new Uri(target);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (_Target != null)
                {
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = _Target.Scheme, Host = _Target.Host, Port = _Target.Port }.Uri;
                }
                return base.SendAsync(request, cancellationToken);
            }
        }
    }

    public class ApiResponse
    {
        public ApiResponse(Stream responseStream)
        {
            ResponseStream = responseStream;
        }

        public Stream ResponseStream { get; }
    }

    /// <summary>
    /// Fichiers du service parent.
    /// </summary>
    public class ClientFiles
    {
        private readonly string _BaseUrl;
        private readonly IWebProxy _Proxy;

        public ClientFiles(string baseUrl, IWebProxy proxy)
        {
            _BaseUrl = baseUrl.TrimEnd('/');
            _Proxy = proxy;
        }

        /// <summary>
        /// GET de la photo à la taille demandée ; un 404 sort en WebException, une autre réponse
        /// d'erreur en ApiException.
        /// </summary>
        public void MediaGetPhoto(Action<ApiResponse> onResponse, long noPhoto, PhotoSize size, CancellationToken cancellationToken, RestJsonApiArgs args)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create($"{_BaseUrl}/medias/photos/{size}/{noPhoto}");
            request.Proxy = _Proxy;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse error && error.StatusCode != HttpStatusCode.NotFound)
            {
                throw new ApiException(LoadPack.StringFormat("Le service parent a répondu {0} pour la photo n°{1}", (int)error.StatusCode, noPhoto), ex);
            }

            using (response)
            using (Stream stream = response.GetResponseStream())
            {
                if (args?.XferInfo != null)
                {
                    args.XferInfo.ContentType = response.ContentType;
                }
                onResponse(new ApiResponse(stream));
            }
        }
    }
}

namespace RepClient.Api.Entities.Publics
{
    public enum PhotoSize
    {
        Original,
        Size64,
        Size128,
        Size256,
        Size512,
        Size1024,
    }
}

namespace RepClient.Utilitaires
{
    public static class FormatString
    {
        private static readonly Regex _Mail = new Regex(@"^[^@\s;<>()]+@[^@\s;<>()]+\.[^@\s;<>().]+$");

        /// <summary>
        /// Vrai pour une seule adresse mail.
        /// </summary>
        public static bool IsMail(string text)
        {
            return text != null && _Mail.IsMatch(text);
        }

        /// <summary>
        /// Met en capitale la première lettre de chaque mot.
        /// </summary>
        public static string UcWords(string text)
        {
            return text == null ? null : Regex.Replace(text, @"(^|\s)\p{Ll}", m => m.Value.ToUpperInvariant());
        }
    }
}
