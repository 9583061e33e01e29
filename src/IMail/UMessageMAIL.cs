/*
 * Sends a message by SMTP to recipients grouped into batches of up to ten addresses per mail.
 * Process first moves unparseable addresses into the bounce list. It then builds each batch's
 * gateway settings from a copy of the daemon configuration, optionally overridden by the message's
 * FTP_URL or the user's mail parameters. The sender comes from FTP_URL, the store record or the
 * triggering user's profile. Body, inline resources and attachments are read as streams from the
 * zone folder and closed after each batch. SendMail performs the asynchronous send with polling,
 * cancellation, a five-minute limit and retries on IOException. ExtractEmail, ExtractName and
 * GetMailAddress parse "Name <addr>" and "addr (Name)" forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using NetworkLayer.Utilitaires;
using RepClient.Utilitaires;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using RepMetier.Ressources;
using LoadResources;
using TemplateObjet.API;
using logger;
using System.Threading;
using TemplateObjet;
using System.Text.RegularExpressions;

namespace norroZo.IMail
{
    /// <summary>
    /// Handler UMessage for MAIL protocol:
    /// </summary>
    public class UMessageMAIL : UMessageProcessor
    {
        public override string ID
        {
            get { return "mail"; }
        }

        public override RepGestionBase.Utilitaire.IMessage.UMessageHandler.Supports Supporting
        {
            get { return Supports.Messages; }
        }
 
        public override string SchemeName
        {
            get { return LoadResources.LoadPack.Translate("Message électronique (mail)"); }
        }

        public override bool Match(string recipient)
        {
            return recipient.StartsWith("mail://") || recipient.StartsWith("mailto://") ||
                (recipient.Contains('@') && recipient.Contains('.') && !recipient.Contains("://"));
        }

        public string CleanRecipient(string recipient)
        {
            if (recipient.ToLower().StartsWith("mail://"))
                recipient = recipient.Substring(7);
            else if (recipient.ToLower().StartsWith("mailto://"))
                recipient = recipient.Substring(9);

            return recipient.Trim();

        }

        /// <summary>
        /// Captures everything before the first '&lt;' that starts a match as the name, and the
        /// text inside the angle brackets as the address. The greedy name group makes a single
        /// match run to the last '&lt;' in the string.
        /// </summary>
        static Regex _MailAnalyzerChevron = new Regex(@"(?<name>.*)\<(?<mail>[^\>]+)\>", RegexOptions.Compiled);
        /// <summary>
        /// This is the reverse form "addr (Name)": the text before '(' is the address and the
        /// parenthesised text is the name.
        /// </summary>
        static Regex _MailAnalyzerParenthesis = new Regex(@"(?<mail>.*)\((?<name>[^\>]+)\)", RegexOptions.Compiled);

        public static string ExtractEmail(string recipient)
        {
            lock (_MailAnalyzerChevron)
            {
                MatchCollection matches = _MailAnalyzerChevron.Matches(recipient);
                if (matches.Count > 0)
                {
                    // There is at least one match here, so the loop only serves to return the
                    // first match's address group.
                    foreach (Match ma in matches)
                        return ma.Groups["mail"].Value.ToLower();
                }
                else
                    lock (_MailAnalyzerParenthesis)
                    {
                        matches = _MailAnalyzerParenthesis.Matches(recipient);
                        if (matches.Count > 0)
                        {
                            foreach (Match ma in matches)
                                return ma.Groups["mail"].Value.Trim().ToLower();
                        }
                    }
            }

            // When neither form matches, the whole input is returned lowercased but untrimmed.
            return recipient.ToLower();
        }

        public static string ExtractName(string recipient, string defaultValue = "")
        {
            lock (_MailAnalyzerChevron)
            {
                MatchCollection matches = _MailAnalyzerChevron.Matches(recipient);
                if (matches.Count > 0)
                {
                    foreach (Match ma in matches)
                        return ma.Groups["name"].Value;
                }
                else
                    lock (_MailAnalyzerParenthesis)
                    {
                        matches = _MailAnalyzerParenthesis.Matches(recipient);
                        if (matches.Count > 0)
                        {
                            foreach (Match ma in matches)
                                return ma.Groups["name"].Value;
                        }
                    }
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns null unless the extracted address is non-empty, contains '@' and '.', and has no
        /// space. Process relies on this null to reject recipients before batching. Shapes that
        /// pass this test but are still malformed can make the MailAddress constructor throw
        /// FormatException.
        /// </summary>
        public static MailAddress GetMailAddress(string source)
        {
            string mail = ExtractEmail(source);
            string name = ExtractName(source);

            if (mail != "" && mail.Contains('@') && mail.Contains('.') && !mail.Contains(' '))
                return new MailAddress(mail, name, Encoding.UTF8);

            return null;
        }

        /// <summary>
        /// Sends one prepared MailMessage through the gateway in cfg and blocks until it completes,
        /// fails, is cancelled or times out. Gateway errors for name resolution, connection and
        /// timeout are rethrown as translated messages naming the host. Other exceptions propagate
        /// unchanged to the caller's bounce handling.
        /// </summary>
        public static void SendMail(ContexteMetier ctx, ReplicationDaemon daemon, System.Net.Mail.MailMessage msg, RepRemoteConfig cfg)
        {
            // Builds a "; "-separated list of the To addresses, used only in the log line below.
            var sb = new StringBuilder();
            foreach (var to in msg.To)
            {
                if (sb.Length > 0)
                    sb.Append("; ");

                sb.Append(to.Address);
            }

            using (ctx.Logs.DoAndLog("Envoi mail de {0} à {1} - {2}", msg.From?.ToString() ?? "?", sb.ToString(), msg.Subject))
            {
                // A missing From needs a configured gateway, then falls back to the first To
                // address. Without any recipient, a translated error is thrown.
                if (msg.From == null)
                {
                    if (cfg.SmtpHost == null || cfg.SmtpHost == "")
                        throw new Exception(LoadPack.Translate("Passerelle mail non renseignée !"));

                    if (msg.From == null && msg.To.Count > 0)
                        msg.From = msg.To[0];

                    if (msg.From == null)
                        throw new Exception(LoadPack.Translate("Aucune adresse d'expédition définie pour le système !?"));
                }

                // An IOException repeats the send up to 3 times, then propagates.
                int tentatives = 3;
            // The retry label lets the IOException handler restart the send. Each attempt creates
            // a new wait handle and SmtpClient, which are disposed when the try block is left.
            envoi:
                try
                {
                    using EventWaitHandle waiter = new EventWaitHandle(false, EventResetMode.AutoReset);

                    // Port and SSL come from cfg. Credentials are set only when the user or
                    // password is non-empty, so an empty pair sends without authentication.
                    using var mailClient = new System.Net.Mail.SmtpClient(cfg.SmtpHost, cfg.SmtpPort);
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.EnableSsl = cfg.SmtpSSL;
                    if (cfg.SmtpUser != "" || cfg.SmtpPassword != "")
                        mailClient.Credentials = new NetworkCredential(cfg.SmtpUser, cfg.SmtpPassword);

                    Exception err = null;
                    // The completion callback stores any error and signals the waiting loop. The
                    // error is rethrown on the calling thread, not inside the event.
                    mailClient.SendCompleted += (object sender, System.ComponentModel.AsyncCompletedEventArgs e) =>
                    {
                        try
                        {
                            err = e.Error;
                            waiter.Set();
                        }
                        catch (Exception)
                        { }
                    };

                    ctx.Logs.DoStep("envoi");
                    // SendAsync returns at once. The loop below waits on the handle in 500 ms
                    // slices so that cancellation and the time limit can be checked between
                    // slices.
                    mailClient.SendAsync(msg, null);

                    int spent = 0;
                    // Each timed-out wait adds 500 to spent. Once spent passes 300000 (5 × 60000),
                    // which is after 601 slices or just over five minutes, the send is cancelled
                    // and a TimeoutException is thrown.
                    while (!waiter.WaitOne(500, false))
                    {
                        try
                        {
                            ctx.ProgressTraitment.CancelCheck();
                            spent += 500;
                            if (err != null)
                                throw err;
                            if (spent > 5 * 60000)
                            {
                                mailClient.SendAsyncCancel();
                                throw new TimeoutException();
                            }
                        }
                        catch (CancelException)
                        {
                            // On cancellation the pending send is aborted before the
                            // CancelException propagates to the caller.
                            mailClient.SendAsyncCancel();
                            throw;
                        }
                    }

                    // An error reported by the callback after the handle was signalled ends the
                    // wait loop. It is rethrown here.
                    if (err != null) // Erreur silencieuse ?
                        throw err;
                }
                catch (IOException ex)
                {
                    // tentatives starts at 3 and is decremented on each retry, so an IOException
                    // is retried at most three times before it is rethrown.
                    if (tentatives > 0)
                    {
                        ctx.Logs.Warning(ex, "Erreur de communication avec la passerelle mail, réessai");
                        tentatives--;
                        goto envoi;
                    }
                    else
                        throw;
                }
                catch (SmtpException ex)
                {
                    // Only an inner WebException with one of the three statuses below is
                    // translated. Any other SmtpException, including SmtpFailedRecipientException,
                    // is rethrown unchanged, so Process can read its status code.
                    System.Net.WebException webEx = ex.InnerException as System.Net.WebException;
                    if (webEx != null)
                    {
                        if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                            throw new Exception(LoadPack.StringFormat("L'hôte de passerelle mail {0} est inconnu", cfg.SmtpHost));
                        else if (webEx.Status == WebExceptionStatus.ConnectFailure)
                            throw new Exception(LoadPack.StringFormat("Erreur de connexion avec la passerelle mail {0}:{1}", cfg.SmtpHost, cfg.SmtpPort));
                        else if (webEx.Status == WebExceptionStatus.Timeout)
                            throw new Exception(LoadPack.StringFormat("La passerelle mail {0}:{1} ne répond pas", cfg.SmtpHost, cfg.SmtpPort));
                    }
                    throw;
                }
            }

        }

        public static bool IsMail(string mailAddress)
        {
            foreach (string mail in mailAddress.ToLower().Split(new char[] { ';' }))
            {
                string email = mail.Trim();
                if (email != "")
                {
                    if (!FormatString.IsMail(email)) 
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each batch is sent as one mail to up to ten recipients. A failure bounces the whole
        /// batch: every recipient in currents is recorded together, with the flag false for
        /// permanent errors and the listed SMTP refusal codes, and true otherwise. Streams opened
        /// for a batch are closed in its finally block before the next batch starts.
        /// </summary>
        public override void Process(ContexteReplicateur ctx, UMessage msg, System.Collections.Generic.IEnumerable<string> recipients, System.Collections.Generic.List<UMessage.Bouncing> bouncingList)
        {
            // This is the maximum number of To addresses per outgoing mail. For example, 23 valid
            // recipients are sent as batches of 10, 10 and 3.
            const int ITEMS_TAKEN_BY_MAIL = 10;

            // Recipients that clean to an empty string stay in the queue. They are later skipped
            // when To is filled, so they are neither sent to nor bounced here.
            Queue<string> pendings = new Queue<string>();
            foreach ( var mail in recipients )
            {
                // A recipient without an address shape bounces alone, so it does not fail its batch.
                string destinator = CleanRecipient(mail);
                if (destinator != "" && GetMailAddress(destinator) == null)
                    bouncingList.Add(new UMessage.Bouncing(new UMessagePermanentException(LoadPack.StringFormat("Adresse mail invalide : {0}", mail)), mail, false));
                else
                    pendings.Enqueue(mail);
            }

            ctx.Logs.DoStep("envoi");

            // Each pass takes the next batch from the front of the queue and uses a new stream
            // queue, so streams never outlive their batch.
            while ( pendings.Count>0 )
            {
                Queue<System.IO.Stream> resources = new Queue<System.IO.Stream>();

                try
                {
                    List<string> currents = new List<string>();
                    // currents holds the raw recipient strings of this batch. Every bounce in the
                    // catch blocks below is recorded against all of them.
                    while (pendings.Count > 0 && currents.Count < ITEMS_TAKEN_BY_MAIL)
                        currents.Add(pendings.Dequeue());

                    try
                    {
                        // The settings below are written into a copy, so a per-message gateway
                        // leaves the daemon's configuration for later messages.
                        RepRemoteConfig daemonCfg = ctx.Daemon.Config.RemoteConfiguration;
                        RepRemoteConfig cfg = new RepRemoteConfig { SmtpHost = daemonCfg.SmtpHost, SmtpPort = daemonCfg.SmtpPort, SmtpSSL = daemonCfg.SmtpSSL, SmtpUser = daemonCfg.SmtpUser, SmtpPassword = daemonCfg.SmtpPassword };

                        // A message-level FTP_URL with protocol "email" or "emails" and a
                        // non-empty host supplies the gateway instead of the daemon settings.
                        if (msg.FTP_URL != null && msg.FTP_URL.Host != null && msg.FTP_URL.Host != "" &&
                            (msg.FTP_URL.Protocol == "email" || msg.FTP_URL.Protocol == "emails"))
                        {
                            // Cas où la connexion est fournie dans un FTP_URL
                            string[] hostAndPort = msg.FTP_URL.Host.Split(new char[] { ':' });
                            // The host may carry a port, e.g. "smtp.example.org:587". A missing or
                            // non-numeric port leaves the copied daemon port in place, because the
                            // conversion error is swallowed.
                            cfg.SmtpHost = hostAndPort[0];
                            try
                            {
                                if (hostAndPort.Length > 1)
                                    cfg.SmtpPort = Convert.ToInt32(hostAndPort[1]);
                            }
                            catch { }
                            // "emails" turns SSL on. "email" forces it off, whatever the daemon
                            // setting is.
                            if (msg.FTP_URL.Protocol == "emails")
                                cfg.SmtpSSL = true;
                            else
                                cfg.SmtpSSL = false;

                            cfg.SmtpUser = msg.FTP_URL.User;
                            cfg.SmtpPassword = msg.FTP_URL.Password;
                        }
                        else if (ctx.UserParams.GetString("usermail") != "")
                        {
                            // Without an FTP_URL gateway, a non-empty "usermail" parameter
                            // switches all five gateway settings to the user's own values.
                            cfg.SmtpHost = ctx.UserParams.GetString("urlmail");
                            cfg.SmtpPort = ctx.UserParams.GetInt32("portmail");
                            cfg.SmtpSSL = ctx.UserParams.GetBool("sslmail");
                            cfg.SmtpUser = ctx.UserParams.GetString("usermail");
                            cfg.SmtpPassword = ctx.UserParams.GetString("pwmail");
                        }

                        // This check runs after both overrides, so only a missing host in the
                        // final settings fails the batch.
                        if (cfg.SmtpHost == null || cfg.SmtpHost == "")
                            throw new Exception(LoadPack.Translate("Passerelle mail non renseignée, vous pouvez la paramétrer dans les options du service de réplication !"));

                        var sender = new { adresse = "", caption = "" };

                        // FTP_URL.Path, when present, is used as the sender address, with its
                        // upper-cased text as the display name.
                        if (msg.FTP_URL != null && msg.FTP_URL.Path != null && msg.FTP_URL.Path != "")
                            sender = new { adresse = msg.FTP_URL.Path, caption = msg.FTP_URL.Path.ToUpper() };
                        else
                        {
                            // Otherwise the store row for the user's store number gives the
                            // display name (nom) and address (mail1). A missing row or an empty
                            // address throws here, and the batch is bounced.
                            var magasin = ctx.SqlMap<string, string>("SELECT nom, mail1 FROM magasin WHERE no_magasin = {0}", ctx.UserParams.No_Magasin).FirstOrDefault();
                            if (magasin.Value == null || magasin.Value == "")
                                throw new LException("Le magasin de ce service de réplication n'a pas d'adresse mail");
                            sender = new { adresse = magasin.Value, caption = magasin.Key.ToUpper() };
                        }

                        MailAddress replyTo = null;
                        MailAddress senderAddress = new MailAddress(sender.adresse, sender.caption);

                        // Recherche email de l'utilisateur qui a activé le processus
                        if (msg.SystemName == null || msg.SystemName.Trim() == "")
                        {
                            // With no system name, the message is treated as sent by a user, whose
                            // profile email is looked up for the reply address.
                            ctx.ProgressTraitment.Logs.DoStep("cherche addr. exp.");

                            // msg.Sender is the profile number matched against no_profil. Only the
                            // first row is used.
                            var userSender = ctx.SqlMap<string, string>("SELECT utilisateur, email FROM profil WHERE no_profil = '{0}'", msg.Sender).FirstOrDefault();
                            if (userSender.Value != null && userSender.Value != "")
                            {
                                replyTo = new MailAddress(userSender.Value, FormatString.UcWords(userSender.Key));
                                // The From address stays the store address so the gateway accepts
                                // it. Only the display name changes, e.g. "<User> via <STORE>",
                                // and replies go to the user through ReplyTo.
                                senderAddress = new MailAddress(senderAddress.Address, LoadPack.StringFormat("{0} via {1}", FormatString.UcWords(userSender.Key), senderAddress.DisplayName));
                            }
                        }
                        var message = new System.Net.Mail.MailMessage();

                        // The first pass guarantees that GetMailAddress returns non-null for every
                        // non-empty queued recipient, so these Add calls never receive null.
                        foreach (string recipient in currents)
                        {
                            string destinator = CleanRecipient(recipient);
                            if (destinator != "")
                                message.To.Add(GetMailAddress(destinator));
                        }

                        // A batch whose recipients all cleaned to empty strings sends nothing and
                        // adds no bounce.
                        if (message.To.Count > 0)
                        {
                            bool useContentId = false;

                            // The message's encoding, or UTF-8 when none is set, is applied to
                            // subject, body and headers alike.
                            System.Text.Encoding encoding = msg.Encoding;
                            if (encoding == null)
                                encoding = System.Text.Encoding.UTF8;

                            message.SubjectEncoding = encoding;
                            message.BodyEncoding = encoding;
                            message.HeadersEncoding = encoding;
                            message.IsBodyHtml = msg.BigBodyIsHTML;
                            message.From = senderAddress;
                            if (replyTo != null)
                                message.ReplyToList.Add(replyTo);
                            message.Subject = msg.Subject;
                            message.Headers.Add("X-Sender", "Polaris [" + LoadPack.ProductVersionToString() + "] " + ctx.Daemon.Licence.LicenceID + " // NUR " + ctx.Daemon.Environment.NUR);

                            if (msg.BigBodyIsHTML)
                            {
                                message.IsBodyHtml = true;
                                if (msg.LinkedResources.Length > 0)
                                {
                                    // The HTML view is always built with UTF-8, independent of the
                                    // encoding chosen above.
                                    AlternateView htmlBody = AlternateView.CreateAlternateViewFromString(msg.BigBody, System.Text.Encoding.UTF8, "text/html");
                                    foreach (var linkedResource in msg.LinkedResources)
                                    {
                                        useContentId = true;
                                        // Each data file is looked for in the zone's "xfers"
                                        // subfolder first, then directly in the zone folder.
                                        string resourcePath = ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "xfers" + Path.DirectorySeparatorChar + linkedResource.DataFilename;
                                        if (!File.Exists(resourcePath))
                                            resourcePath = ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + linkedResource.DataFilename;

                                        // The stream is queued so the finally block closes it
                                        // after the send, whether the send succeeds or fails.
                                        var stream = File.OpenRead(resourcePath);
                                        resources.Enqueue(stream);
                                        // The resource's display name becomes its Content-ID, so
                                        // the HTML can refer to it as "cid:" followed by that
                                        // name.
                                        htmlBody.LinkedResources.Add(new LinkedResource(stream, linkedResource.ContentType) { ContentId = linkedResource.Name });
                                    }
                                    message.AlternateViews.Add(htmlBody);
                                    // Empty as .NET leaves it: with a null Body, Mono sends the view without its linked resources.
                                    message.Body = "";
                                }
                                else
                                    message.Body = msg.BigBody;
                            }
                            else
                                message.Body = msg.BigBody;

                            // This tops up To to ten addresses when some recipients in the batch
                            // were empty. Each added recipient also goes into currents, so a
                            // failure bounces it with the rest of the batch.
                            while (pendings.Count > 0 && message.To.Count < ITEMS_TAKEN_BY_MAIL)
                            {
                                var recipient = pendings.Dequeue();
                                currents.Add(recipient);
                                string destinator = CleanRecipient(recipient);
                                if (destinator != "")
                                    message.To.Add(GetMailAddress(destinator));
                            }

                            // Attachments use the same xfers-then-zone lookup as the linked
                            // resources. Their streams are queued for closing in the same way.
                            foreach (var resource in msg.Attachements)
                            {
                                string attachePath = ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "xfers" + Path.DirectorySeparatorChar + resource.DataFilename;
                                if (!File.Exists(attachePath))
                                    attachePath = ctx.Daemon.Config.ZonePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + resource.DataFilename;

                                var stream = File.OpenRead(attachePath);
                                resources.Enqueue(stream);
                                var attachFile = new Attachment(stream, resource.Name, resource.ContentType);
                                message.Attachments.Add(attachFile);
                            }

                            // The multipart/related header is added only when inline resources
                            // were attached to the HTML view.
                            if (useContentId)
                                message.Headers.Add("Content-Type", "multipart/related");

                            // Any exception from the send, including translated gateway errors and
                            // timeouts, is handled by the catch blocks below for the whole batch.
                            SendMail(ctx, ctx.Daemon, message, cfg);
                        }
                    }
                    catch (UMessagePermanentException ex)
                    {
                        // A permanent error, such as a malformed address raised during
                        // preparation, bounces the batch with the flag false.
                        bouncingList.Add(new UMessage.Bouncing(ex, currents.ToArray(), false));
                    }
                    catch (SmtpFailedRecipientException ex)
                    {
                        // The listed SMTP codes (refused client, unknown or unimplemented command
                        // or parameter, mailbox unavailable or name not allowed) are recorded with
                        // false. Any other recipient status code is recorded with true.
                        switch (ex.StatusCode)
                        {
                            case SmtpStatusCode.ClientNotPermitted:
                            case SmtpStatusCode.CommandUnrecognized:
                            case SmtpStatusCode.CommandNotImplemented:
                            case SmtpStatusCode.CommandParameterNotImplemented:
                            case SmtpStatusCode.MailboxUnavailable:
                            case SmtpStatusCode.MailboxNameNotAllowed:
                                bouncingList.Add(new UMessage.Bouncing(ex, currents.ToArray(), false));
                                break;
                            default:
                                bouncingList.Add(new UMessage.Bouncing(ex, currents.ToArray(), true));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // All other failures are recorded with true: missing gateway or store
                        // address, I/O after the retries, timeout, cancellation and the translated
                        // gateway errors.
                        bouncingList.Add(new UMessage.Bouncing(ex, currents.ToArray(), true));
                    }
                }
                finally
                {
                    // Streams are closed only after SendMail has returned or thrown, because the
                    // mail library reads them while sending.
                    try
                    {
                        while (resources.Count > 0)
                            resources.Dequeue().Close();
                    }
                    catch
                    {
                        // Libération des ressources - seul cas garanti par la lib avec les Contentype "Stream" 
                    }
                }
            }
        }
    }
}
