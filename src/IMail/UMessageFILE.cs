using System;
using RepMetier.Ressources;
using System.IO;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using logger;

namespace norroZo.IMail
{
    /// <summary>
    /// Handler UMessage for File protocol:
    /// </summary>
    class UMessageFILE : UMessageProcessor
    {
        public override string ID
        {
            get { return "file"; }
        }

        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting
        {
            get { return RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.Filesytem; }
        }
 
        public override string SchemeName
        {
            get { return LoadResources.LoadPack.Translate("Fichier local"); }
        }
 

        public override bool Match(string recipient)
        {
            // Shorter strings are rejected up front, so the Substring(1) test below always has a
            // character to skip.
            if (recipient.Length < 2)
                return false;

            // The third test detects a drive letter: for "C:\out", Substring(1) is ":\out", which
            // starts with ":\".
            return recipient.StartsWith("file://") || recipient.StartsWith("/") || recipient.Substring(1).StartsWith(":\\");
        }

        public override void Process(ContexteReplicateur ctx, UMessage msg, System.Collections.Generic.IEnumerable<string> recipients, System.Collections.Generic.List<UMessage.Bouncing> bouncingList)
        {
            foreach ( string recipient in recipients )
            {
                try
                {
                    string path;
                    if (recipient.StartsWith("file://"))
                        path = recipient.Substring(7);
                    else
                        path = recipient;

                    // Both separator styles become the platform separator, so "D:/drop\in" and
                    // "/srv\drop" each get a single consistent separator.
                    path=path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    // The trailing separator makes path + file.Name in the log read as a full file
                    // path. TargetPath also relies on it for its prefix test.
                    if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        path += Path.DirectorySeparatorChar.ToString();

                    // Files are copied one at a time with no overwrite; File.Copy throws
                    // IOException when the target already exists. Files copied before a failure
                    // stay in place.
                    foreach (var file in msg.Attachements)
                    {
                        using (ctx.Logs.DoAndLog("Dépose du fichier dans {0} pour {1}", path + file.Name, msg.SenderName))
                        {
                            // The source is the stored data file directly under the zone folder.
                            // The destination uses the display name, checked by TargetPath.
                            File.Copy(ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + file.DataFilename, TargetPath(path, file.Name));
                        }
                    }

                    foreach (var file in msg.LinkedResources)
                    {
                        using (ctx.Logs.DoAndLog("Dépose du fichier dans {0} pour {1}", path + file.Name, msg.SenderName))
                        {
                            File.Copy(ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + file.DataFilename, TargetPath(path, file.Name));
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The flag is false only for the listed path errors and
                    // UMessagePermanentException, including a name rejected by TargetPath. Every
                    // other exception, such as an existing target file or denied access, is
                    // recorded with true.
                    bouncingList.Add(new UMessage.Bouncing(ex, recipient, !(ex is System.IO.DirectoryNotFoundException || ex is System.IO.FileNotFoundException || ex is System.IO.PathTooLongException || ex is System.IO.DriveNotFoundException || ex is UMessagePermanentException)));
                }
            }
        }

        private static string TargetPath(string folder, string name)
        {
            // The folder ends with a separator, so the normalised base keeps it. A sibling such as
            // "/srv/dropbox" therefore cannot pass the prefix test against "/srv/drop/".
            string baseFull = Path.GetFullPath(folder);
            string target = Path.GetFullPath(Path.Combine(baseFull, name));
            // A name that resolves outside the folder is refused, as is an empty name that
            // resolves to the folder itself. For folder "/srv/drop/", the name "../x" resolves to
            // "/srv/x", which lacks the prefix, so a permanent exception is thrown.
            if (target.Length <= baseFull.Length || !target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new UMessagePermanentException(string.Format("Nom de fichier invalide : {0}", name));
            return target;
        }
    }
}
