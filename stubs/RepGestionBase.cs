// Stand-in for the host's RepGestionBase library: the replication service's contexts, its daemon
// and settings, and the UMessage that the handlers deliver. SQL runs on PostgreSQL through Npgsql;
// the settings come from the start's App.config (README.md lists them).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using IOLicence;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient.Api;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    public class ContexteMetier
    {
        private readonly string _ConnectionString;
        private NpgsqlConnection _Connection;
        private NpgsqlTransaction _Transaction;

        public ContexteMetier(string connectionString)
        {
            _ConnectionString = connectionString;
            Logs = new logger.Logs();
            ProgressTraitment = new ProgressTraitment(Logs);
        }

        public logger.Logs Logs { get; }

        public ProgressTraitment ProgressTraitment { get; }

        /// <summary>
        /// Exécute la requête et appelle onRow pour chaque ligne rendue.
        /// </summary>
        public void SQLReader(string sql, Action<SQLRow> onRow = null)
        {
            NpgsqlConnection connection = _Connection;
            if (connection == null)
            {
                connection = new NpgsqlConnection(_ConnectionString);
                connection.Open();
            }

            try
            {
                using (var command = new NpgsqlCommand(sql, connection, _Transaction))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    var row = new SQLRow(reader);
                    while (reader.Read())
                    {
                        onRow?.Invoke(row);
                    }
                }
            }
            finally
            {
                if (connection != _Connection)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Ouvre une transaction que suivent les requêtes jusqu'à Commit ou RollBack.
        /// </summary>
        public void Transaction(bool serializable)
        {
            _Connection = new NpgsqlConnection(_ConnectionString);
            _Connection.Open();
            _Transaction = _Connection.BeginTransaction(serializable ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
        }

        public void Commit()
        {
            _Transaction.Commit();
            EndTransaction();
        }

        public void RollBack()
        {
            _Transaction.Rollback();
            EndTransaction();
        }

        private void EndTransaction()
        {
            _Transaction.Dispose();
            _Connection.Dispose();
            _Transaction = null;
            _Connection = null;
        }

        /// <summary>
        /// Les lignes de la requête, colonne 0 en clé et colonne 1 en valeur ; les arguments
        /// prennent la place de {0}, {1}... dans le texte, les apostrophes des chaînes doublées.
        /// </summary>
        public List<KeyValuePair<K, V>> SqlMap<K, V>(string sql, params object[] args)
        {
            var map = new List<KeyValuePair<K, V>>();
            object[] values = args.Select(a => a is string text ? text.Replace("'", "''") : a).ToArray();
            SQLReader(string.Format(CultureInfo.InvariantCulture, sql, values), row =>
            {
                map.Add(new KeyValuePair<K, V>(Field<K>(row.DataReader, 0), Field<V>(row.DataReader, 1)));
            });
            return map;
        }

        /// <summary>
        /// La première colonne de la première ligne, sinon defaultValue.
        /// </summary>
        public T SqlQueryScalar<T>(string sql, T defaultValue)
        {
            T result = defaultValue;
            bool first = true;
            SQLReader(sql, row =>
            {
                if (first && !row.DataReader.IsDBNull(0))
                {
                    result = Field<T>(row.DataReader, 0);
                }
                first = false;
            });
            return result;
        }

        private static T Field<T>(IDataRecord record, int index)
        {
            return record.IsDBNull(index) ? default : (T)Convert.ChangeType(record.GetValue(index), typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ContexteReplicateur : ContexteMetier
    {
        public ContexteReplicateur(NameValueCollection settings)
            : base(settings["ConnectionString"])
        {
            Daemon = new ReplicationDaemon(settings);
            UserParams = new UserParams(settings);
            APIs = new ApiClientsManager(settings["ParentServiceUrl"], Daemon.Config.Proxy);
        }

        public ReplicationDaemon Daemon { get; }

        public UserParams UserParams { get; }

        public ApiClientsManager APIs { get; }

        public Licence IOLicence => Daemon.Licence;
    }

    public class ReplicationDaemon
    {
        public ReplicationDaemon(NameValueCollection settings)
        {
            Config = new DaemonConfig
            {
                ZonePath = settings["ZonePath"],
                Proxy = string.IsNullOrEmpty(settings["Proxy"]) ? null : new WebProxy(settings["Proxy"]),
                RemoteConfiguration = new RepRemoteConfig(settings),
            };
            Licence = new Licence(settings["LicenceID"]);
            Environment = new ReplicationEnvironment { NUR = settings["NUR"] };
            IsTLR = bool.Parse(settings["IsTLR"] ?? "false");
        }

        public DaemonConfig Config { get; }

        public Licence Licence { get; }

        public ReplicationEnvironment Environment { get; }

        /// <summary>
        /// Réplicateur de plus haut niveau : les données des photos sont dans sa propre base.
        /// </summary>
        public bool IsTLR { get; }
    }

    public class DaemonConfig
    {
        public string ZonePath { get; set; }

        public IWebProxy Proxy { get; set; }

        public RepRemoteConfig RemoteConfiguration { get; set; }
    }

    public class ReplicationEnvironment
    {
        public string NUR { get; set; }
    }

    public class RepRemoteConfig
    {
        public RepRemoteConfig()
        {
        }

        public RepRemoteConfig(NameValueCollection settings)
        {
            SmtpHost = settings["SmtpHost"] ?? "";
            SmtpPort = int.Parse(settings["SmtpPort"] ?? "25", CultureInfo.InvariantCulture);
            SmtpSSL = bool.Parse(settings["SmtpSSL"] ?? "false");
            SmtpUser = settings["SmtpUser"] ?? "";
            SmtpPassword = settings["SmtpPassword"] ?? "";
        }

        public string SmtpHost { get; set; }

        public int SmtpPort { get; set; }

        public bool SmtpSSL { get; set; }

        public string SmtpUser { get; set; }

        public string SmtpPassword { get; set; }
    }

    /// <summary>
    /// Paramètres utilisateur, lus par leur nom ; un paramètre absent vaut "", 0 ou false.
    /// </summary>
    public class UserParams
    {
        private readonly NameValueCollection _Settings;

        public UserParams(NameValueCollection settings)
        {
            _Settings = settings;
        }

        public int No_Magasin => GetInt32("No_Magasin");

        public string GetString(string name)
        {
            return _Settings[name] ?? "";
        }

        public int GetInt32(string name)
        {
            return int.TryParse(_Settings[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        public bool GetBool(string name)
        {
            return bool.TryParse(_Settings[name], out bool value) && value;
        }
    }

    public class UMessage
    {
        public string Subject { get; set; }

        public string BigBody { get; set; }

        public bool BigBodyIsHTML { get; set; }

        public Encoding Encoding { get; set; }

        /// <summary>
        /// No_profil de l'utilisateur à l'origine du message.
        /// </summary>
        public string Sender { get; set; }

        public string SenderName { get; set; }

        /// <summary>
        /// Nom du système à l'origine du message, vide quand c'est un utilisateur.
        /// </summary>
        public string SystemName { get; set; }

        public VNWURL FTP_URL { get; set; }

        public UMessageAttachment[] Attachements { get; set; } = new UMessageAttachment[0];

        public UMessageAttachment[] LinkedResources { get; set; } = new UMessageAttachment[0];

        /// <summary>
        /// Échec de remise à des destinataires, temporaire (à retenter) ou permanent.
        /// </summary>
        public class Bouncing
        {
            public Bouncing(Exception error, string recipient, bool temporary)
                : this(error, new[] { recipient }, temporary)
            { }

            public Bouncing(Exception error, string[] recipients, bool temporary)
            {
                Error = error;
                Recipients = recipients;
                Temporary = temporary;
            }

            public Exception Error { get; }

            public string[] Recipients { get; }

            public bool Temporary { get; }
        }
    }
}
