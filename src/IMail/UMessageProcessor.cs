/*
 * Abstract base for delivery handlers. In the file, FTP and mail subclasses, Process handles every
 * recipient and records each failure in the shared bounce list instead of throwing.
 */
using RepGestionBase;

namespace norroZo.IMail
{
    /// <summary>
    /// Base class for UMessage protocol Handler:
    /// </summary>
    public abstract class UMessageProcessor : RepGestionBase.Utilitaire.IMessage.UMessageHandler
    {
        protected UMessageProcessor()
        {
        }

        public abstract void Process(ContexteReplicateur ctx, UMessage msg, System.Collections.Generic.IEnumerable<string> recipients, System.Collections.Generic.List<UMessage.Bouncing> bouncingList );
    }
}
