// Stand-in for an EF6 provider of a database that runs here, since none is served: SQLite files
// through Mono.Data.Sqlite, Mono's own ADO.NET provider. The provider manifest and the SQL are
// those of System.Data.SQLite.EF6; this class writes only what that package lacks here.
using System;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace MonoSqlite.EF6
{
    public class MonoSqliteProviderServices : DbProviderServices
    {
        public static readonly MonoSqliteProviderServices Instance = new MonoSqliteProviderServices();

        private static readonly DbProviderServices Sqlite =
            (DbProviderServices) ((IServiceProvider) SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var generated = Sqlite.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            var command = new SqliteCommand { CommandText = generated.CommandText, CommandType = generated.CommandType };
            foreach (DbParameter parameter in generated.Parameters)
            {
                command.Parameters.Add(new SqliteParameter
                {
                    ParameterName = parameter.ParameterName,
                    DbType = parameter.DbType,
                    Direction = parameter.Direction,
                    IsNullable = parameter.IsNullable,
                    Size = parameter.Size,
                    Value = parameter.Value
                });
            }
            return CreateCommandDefinition(command);
        }

        /// <summary>
        /// Like System.Data.SQLite's, the token is the connection string; BinaryGUID is added with
        /// Mono.Data.Sqlite's default (True), so that query parameters bind Guids as inserts do.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            if (!builder.ContainsKey("BinaryGUID"))
            {
                builder["BinaryGUID"] = true;
            }
            return builder.ConnectionString;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return Sqlite.GetProviderManifest(manifestToken);
        }

        /// <summary>
        /// Opening a connection leaves an empty file, so only a file with content counts.
        /// </summary>
        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var file = new FileInfo(FileOf(connection));
            return file.Exists && file.Length > 0;
        }

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            File.Delete(FileOf(connection));
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            var wasClosed = connection.State == System.Data.ConnectionState.Closed;
            if (wasClosed)
            {
                connection.Open();
            }
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = DbCreateDatabaseScript(null, storeItemCollection);
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (wasClosed)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// One CREATE TABLE for each entity set of the store model, with NOT NULL and the primary key.
        /// </summary>
        protected override string DbCreateDatabaseScript(string providerManifestToken, StoreItemCollection storeItemCollection)
        {
            var script = new StringBuilder();
            foreach (var set in storeItemCollection.GetItems<EntityContainer>().SelectMany(c => c.BaseEntitySets.OfType<EntitySet>()))
            {
                var columns = set.ElementType.Properties.Select(p => Quote(p.Name) + " " + p.TypeName + (p.Nullable ? "" : " NOT NULL"));
                var key = string.Join(", ", set.ElementType.KeyMembers.Select(m => Quote(m.Name)));
                script.AppendFormat("CREATE TABLE {0} ({1}, PRIMARY KEY ({2}));\n", Quote(set.Table ?? set.Name), string.Join(", ", columns), key);
            }
            return script.ToString();
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The file that Mono.Data.Sqlite opens: |DataDirectory| stands for the AppDomain's
        /// DataDirectory, else its base directory.
        /// </summary>
        private static string FileOf(DbConnection connection)
        {
            const string DataDirectory = "|DataDirectory|";
            var file = new SqliteConnectionStringBuilder(connection.ConnectionString).DataSource;
            if (file.StartsWith(DataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
                file = Path.Combine(string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder,
                                    file.Substring(DataDirectory.Length).TrimStart('/', '\\'));
            }
            return Path.GetFullPath(file);
        }
    }
}
