/*
 * Uploads a message's attachments and linked resources to FTP-family servers named by the
 * recipient URLs. Match accepts six scheme prefixes. For each recipient, Process normalises the
 * URL into a directory form and parses it as a VNWURL. It then logs in with an FtpClient and, for
 * each file, deletes any remote copy before uploading the zone data file under its display name.
 * The client is always closed. Any exception for a recipient, cancellation included, becomes a
 * single Bouncing entry with the flag true, so unlike the file handler no failure here is recorded
 * as false.
 */
using System;
using RepMetier.Ressources;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using logger;
using System.IO;
using RepGestionBase.Utilitaire.IMessage;
using TemplateObjet;

namespace norroZo.IMail
{
    /// <summary>
    /// Handler UMessage for FTP protocol:
    /// </summary>
    class UMessageFTP : UMessageProcessor
    {
        public override string ID
        {
            get { return "ftp"; }
        }

        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting
        {
            get { return RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports.Filesytem; }
        }
 
        public override string SchemeName
        {
            get { return LoadResources.LoadPack.Translate("FTP"); }
        }

        public override bool Match(string recipient)
        {
            return recipient.StartsWith("ftp://") || recipient.StartsWith("pftp://") || recipient.StartsWith("pftps://") || recipient.StartsWith("ftps://") || recipient.StartsWith("sftp://") || recipient.StartsWith("sftps://");
        }

        public override void Process(ContexteReplicateur ctx, UMessage msg, System.Collections.Generic.IEnumerable<string> recipients, System.Collections.Generic.List<UMessage.Bouncing> bouncingList)
        {
            foreach ( string recipient in recipients )
            {
                try
                {
                    string repertoire = recipient.Replace("\\", "/");
                    if (!repertoire.EndsWith("/"))
                        repertoire += "/";

                    // ftp[s]://[login[:passe]@]adresseHost[:port][/chemin/][nomFichierCible]

                    VNWURL path = VNWURL.FromString(repertoire);
                    // Log lines use ToSecureString of the parsed URL instead of the raw recipient
                    // text.
                    using (ctx.Logs.Do("Envoi FTP sur {0}", path.ToSecureString()))
                    {

                        ctx.Logs.DoStep("login");

                        // The client is built with the daemon's configured proxy. Each upload's
                        // percent progress is written as a log step through the handler subscribed
                        // below.
                        FtpClient ftpClient = new FtpClient(ctx.Daemon.Config.Proxy);

                        // Abonnement aux progression
                        ftpClient.UploadProgress += (client, args) =>
                        { ctx.Logs.DoStep("({0}%)", args.PercentProgress); };
                        // The URL must be set before Login, which uses it to connect.
                        ftpClient.URL = path;
                        // The finally block closes the client even when login or an upload throws.
                        // The exception then reaches the outer catch and becomes a bounce.
                        try
                        {
                            // Login and every later call take the same progress object, so a
                            // cancel request can reach them during long transfers.
                            ftpClient.Login(ctx.ProgressTraitment);
                            ctx.Logs.DoStep("uploading");

                            // Envoi des fichiers
                            foreach (RepGestionBase.Utilitaire.IMessage.UMessageAttachment file in msg.Attachements)
                            {
                                string remoteName = file.Name;

                                // Cancellation is checked before each file. A cancel throws out of
                                // the loop, and the outer catch records it as a bounce like any
                                // other error.
                                ctx.ProgressTraitment.CancelCheck();
                                using (ctx.Logs.DoAndLog("Envoi FTP {1} sur {0} pour {2}", path.ToSecureString(), file.Name, msg.SenderName))
                                {
                                    // Suppression préalable
                                    try
                                    {
                                        // The previous remote file is deleted first. Any error,
                                        // such as the file not existing yet, is swallowed so the
                                        // upload still runs.
                                        ftpClient.DeleteRemoteFile(ctx.ProgressTraitment, remoteName);
                                    }
                                    catch
                                    { }
                                    // Envoi
                                    ftpClient.Upload(ctx.ProgressTraitment, ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + file.DataFilename, remoteName);
                                }
                            }
                            // Linked resources follow the attachments, with the same
                            // delete-then-upload steps and the same zone source path.
                            foreach (var file in msg.LinkedResources)
                            {
                                string remoteName = file.Name;

                                ctx.ProgressTraitment.CancelCheck();
                                using (ctx.Logs.DoAndLog("Envoi FTP {1} sur {0} pour {2}", path.ToSecureString(), file.Name, msg.SenderName))
                                {
                                    // Suppression préalable
                                    try
                                    {
                                        ftpClient.DeleteRemoteFile(ctx.ProgressTraitment, remoteName);
                                    }
                                    catch
                                    { }
                                    // Envoi
                                    ftpClient.Upload(ctx.ProgressTraitment, ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + file.DataFilename, remoteName);
                                }
                            }

                        }
                        finally
                        {
                            // Close runs once per recipient, after all of that recipient's files
                            // or after the first failure.
                            ftpClient.Close();
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Every FTP failure gets the flag true, whatever the exception type.
                    bouncingList.Add(new UMessage.Bouncing(ex, recipient, true));
                }
            }

        }
    }
}
