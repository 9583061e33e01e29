// The start: the host's part and no more. Settings from App.config; the UMessage handlers found in
// the norroZo assembly by reflection, as the host finds its plug-ins; PhotoHelper asked for files.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using norroZo.IMail;
using norroZo.Utilitaire;
using RepClient.Api.Entities.Publics;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;

namespace example
{
    /// <summary>
    /// Command-line side of the plug-in host: finds the UMessage handlers of the norroZo assembly,
    /// delivers a message to them, and copies files into the zone as attachments.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Les handlers UMessage du plug-in, trouvés par réflexion.
        /// </summary>
        public static List<UMessageProcessor> FindHandlers()
        {
            // Each call loads the assembly by name and creates a fresh instance of every concrete
            // UMessageProcessor type; interfaces are excluded by IsAbstract. Passing true lets a
            // non-public parameterless constructor be used, and a type without one makes
            // CreateInstance throw.
            return Assembly.Load("norroZo").GetTypes()
                .Where(t => !t.IsAbstract && typeof(UMessageProcessor).IsAssignableFrom(t))
                .Select(t => (UMessageProcessor)Activator.CreateInstance(t, true))
                .ToList();
        }

        /// <summary>
        /// Remet le message : chaque handler reçoit les destinataires qu'il reconnaît. Rend les
        /// rejets ; unmatched reçoit les destinataires qu'aucun handler ne reconnaît.
        /// </summary>
        public static List<UMessage.Bouncing> Deliver(ContexteReplicateur ctx, UMessage msg, IList<string> recipients, List<string> unmatched = null)
        {
            // The same list is passed to every handler and returned as is, so the caller sees
            // whatever rejects the handlers append.
            var bouncings = new List<UMessage.Bouncing>();
            List<UMessageProcessor> handlers = FindHandlers();
            // Handlers run in the order GetTypes gives. A recipient that several handlers match is
            // handed to each of them.
            foreach (UMessageProcessor handler in handlers)
            {
                List<string> matched = recipients.Where(handler.Match).ToList();
                // A handler that matches no recipient is never called.
                if (matched.Count > 0)
                {
                    handler.Process(ctx, msg, matched, bouncings);
                }
            }
            // Match is called a second time here. Recipients that no handler claims are collected
            // only when the caller passes a list.
            unmatched?.AddRange(recipients.Where(r => !handlers.Any(h => h.Match(r))));
            return bouncings;
        }

        /// <summary>
        /// Copie le fichier dans la zone et le décrit comme pièce du message.
        /// </summary>
        public static UMessageAttachment Attach(ContexteReplicateur ctx, string file)
        {
            string name = Path.GetFileName(file);
            // The 32-hex-digit GUID prefix keeps two files with the same name apart. File.Copy
            // does not overwrite, so a name already in the zone would throw.
            string dataFilename = Guid.NewGuid().ToString("N") + "-" + name;
            Directory.CreateDirectory(ctx.Daemon.Config.ZonePath);
            File.Copy(file, Path.Combine(ctx.Daemon.Config.ZonePath, dataFilename));
            // Encoders list extensions such as "*.JPG;*.JPEG", so "photo.jpg" gives "*.JPG" and
            // image/jpeg. "notes.txt", or a file with no extension (pattern "*"), matches no
            // encoder and falls back to application/octet-stream.
            string pattern = "*" + Path.GetExtension(name).ToUpperInvariant();
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FilenameExtension.Split(';').Contains(pattern));
            return new UMessageAttachment { Name = name, DataFilename = dataFilename, ContentType = codec?.MimeType ?? "application/octet-stream" };
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var ctx = new ContexteReplicateur(ConfigurationManager.AppSettings);
            // Setting e.Cancel keeps the process alive after Ctrl+C, so the running treatment is
            // stopped through ProgressTraitment instead of being killed.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                ctx.ProgressTraitment.Cancel();
            };

            // Exit codes are 0 for success, 1 for a failed operation and 2 for usage. Each guard
            // on the length of args sends a command that lacks arguments to the usage text.
            switch (args.FirstOrDefault())
            {
                case "send" when args.Length > 1:
                    return Send(ctx, args.Skip(1).ToList());
                case "photo" when args.Length > 1:
                    // The size must spell an enum member exactly, for example "Size256". An
                    // unknown name makes Enum.Parse throw, just as a photo number that is not a
                    // number makes long.Parse throw.
                    PhotoSize? size = args.Length > 2 ? (PhotoSize)Enum.Parse(typeof(PhotoSize), args[2]) : (PhotoSize?)null;
                    return Print(new PhotoHelper(ctx, long.Parse(args[1]), size).GetSafePhotoFilename(ctx));
                case "backup" when args.Length > 2:
                    // GetResult blocks until the download ends and rethrows its exception
                    // unwrapped.
                    return Print(new PhotoHelper(ctx, long.Parse(args[1])).DownloadPhotoFromBackupServiceAsync(ctx, args[2]).GetAwaiter().GetResult());
                case "delete" when args.Length > 1:
                    new PhotoHelper(ctx, long.Parse(args[1])).Delete();
                    Console.WriteLine("Photo n°{0} supprimée à toutes les tailles", args[1]);
                    return 0;
                default:
                    Console.Error.WriteLine("Usage : send [--subject TEXTE] [--body TEXTE] [--html] [--attach FICHIER]... [--link FICHIER]... DESTINATAIRE...");
                    Console.Error.WriteLine("        photo NO [TAILLE] | backup NO CODE | delete NO");
                    return 2;
            }
        }

        private static int Send(ContexteReplicateur ctx, List<string> args)
        {
            var msg = new UMessage { SenderName = Environment.UserName };
            var attachments = new List<UMessageAttachment>();
            var links = new List<UMessageAttachment>();
            var recipients = new List<string>();
            // An option consumes the argument after it through ++i, so an option given last throws
            // ArgumentOutOfRangeException. Any other word, including an unknown "--flag", is taken
            // as a recipient. Files are copied into the zone while parsing, before any delivery.
            for (int i = 0; i < args.Count; i++)
            {
                switch (args[i])
                {
                    case "--subject": msg.Subject = args[++i]; break;
                    case "--body": msg.BigBody = args[++i]; break;
                    case "--html": msg.BigBodyIsHTML = true; break;
                    case "--attach": attachments.Add(Host.Attach(ctx, args[++i])); break;
                    case "--link": links.Add(Host.Attach(ctx, args[++i])); break;
                    default: recipients.Add(args[i]); break;
                }
            }
            msg.Attachements = attachments.ToArray();
            msg.LinkedResources = links.ToArray();

            var unmatched = new List<string>();
            List<UMessage.Bouncing> bouncings = Host.Deliver(ctx, msg, recipients, unmatched);
            foreach (UMessage.Bouncing bouncing in bouncings)
            {
                Console.WriteLine("Rejet {0} pour {1} : {2}", bouncing.Temporary ? "temporaire" : "permanent", string.Join(", ", bouncing.Recipients), bouncing.Error.Message);
            }
            foreach (string recipient in unmatched)
            {
                Console.WriteLine("Aucun handler ne reconnaît le destinataire {0}", recipient);
            }
            // The command succeeds only when there is no reject and no unclaimed recipient. "send
            // --html" with no recipients therefore returns 0.
            return bouncings.Count + unmatched.Count == 0 ? 0 : 1;
        }

        private static int Print(string path)
        {
            // null and "" carry different meanings: null means no file exists for the photo, ""
            // means the download failed. Both give exit code 1.
            Console.WriteLine(path == null ? "Aucun fichier pour cette photo" : path == "" ? "Téléchargement impossible (voir le journal)" : path);
            return string.IsNullOrEmpty(path) ? 1 : 0;
        }
    }
}
