// Stand-in for the host's RepGestionBase.Utilitaire.IMessage library: the base type of the
// UMessage handlers that the host finds in a plug-in, and a message's attached file.
namespace RepGestionBase.Utilitaire.IMessage
{
    public abstract class UMessageHandler
    {
        public enum Supports
        {
            Filesytem,
            Messages,
        }

        public abstract string ID { get; }

        public abstract Supports Supporting { get; }

        public abstract string SchemeName { get; }

        public abstract bool Match(string recipient);
    }

    public class UMessageAttachment
    {
        /// <summary>
        /// Nom présenté au destinataire.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Fichier des données dans la zone du réplicateur.
        /// </summary>
        public string DataFilename { get; set; }

        public string ContentType { get; set; }
    }
}
