// Stand-in for the host's TemplateObjet library: a treatment's progress and cancellation, and the
// arguments and error of its REST API calls.
using System;
using System.IO;
using System.Threading;
using LoadResources;

namespace TemplateObjet
{
    public class ProgressTraitment
    {
        private volatile bool _Cancelled;

        public ProgressTraitment(logger.Logs logs)
        {
            Logs = logs;
        }

        public logger.Logs Logs { get; }

        /// <summary>
        /// Demande l'arrêt du traitement : le prochain CancelCheck lève CancelException.
        /// </summary>
        public void Cancel()
        {
            _Cancelled = true;
        }

        public void CancelCheck()
        {
            if (_Cancelled)
            {
                throw new CancelException();
            }
        }

        public void CancelableSleep(int milliseconds)
        {
            for (int left = milliseconds; left > 0; left -= 100)
            {
                CancelCheck();
                Thread.Sleep(Math.Min(left, 100));
            }
            CancelCheck();
        }

        public void Copy(Stream source, Stream target)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                CancelCheck();
                target.Write(buffer, 0, read);
            }
        }
    }

    public class CancelException : Exception
    {
        public CancelException()
            : base(LoadPack.Translate("Traitement annulé"))
        { }
    }
}

namespace TemplateObjet.API
{
    public class RestJsonApiArgs
    {
        /// <summary>
        /// Informations sur le transfert, remplies par l'appel quand WantXferInfo les a demandées.
        /// </summary>
        public XferInformation XferInfo { get; private set; }

        public RestJsonApiArgs WantXferInfo()
        {
            XferInfo = new XferInformation();
            return this;
        }

        public class XferInformation
        {
            public string ContentType { get; set; }
        }
    }

    public class ApiException : Exception
    {
        public ApiException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
