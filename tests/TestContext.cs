using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using example;
using Npgsql;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;

namespace tests
{
    /// <summary>
    /// A replicator's context as the example builds it, with its own zone and changed settings.
    /// </summary>
    internal static class TestContext
    {
        public static ContexteReplicateur Create(params string[] changes)
        {
            var settings = new NameValueCollection(ConfigurationManager.AppSettings);
            settings["ZonePath"] = NewFolder();
            for (int i = 0; i < changes.Length; i += 2)
            {
                settings[changes[i]] = changes[i + 1];
            }
            return new ContexteReplicateur(settings);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "norroZo-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs sql on the example's database, values given as parameters @p0, @p1...
        /// </summary>
        public static void Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.AppSettings["ConnectionString"]))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A file named name, holding its name, put into the zone as the example puts it.
        /// </summary>
        public static UMessageAttachment Attach(ContexteReplicateur ctx, string name)
        {
            string file = Path.Combine(NewFolder(), name);
            File.WriteAllText(file, name);
            return Host.Attach(ctx, file);
        }
    }
}
