// Stand-in for the host's schema-update mechanism (not available here): runs a connector's embedded
// upgrade script on the database of a connection string (SQLite through Mono.Data.Sqlite) and
// records the schema version it brought.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.ServiceLocation;
using Mono.Data.Sqlite;

namespace EPiServer.Data
{
    public class ConnectionStringOptions
    {
        public string Name { get; set; }

        public string ConnectionString { get; set; }
    }

    public interface IDatabaseExecutor
    {
        object ExecuteScalar(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters = null);
    }

    [ServiceConfiguration(typeof(IDatabaseExecutor))]
    public class SqliteDatabaseExecutor : IDatabaseExecutor
    {
        public object ExecuteScalar(ConnectionStringOptions options, string sql, IDictionary<string, object> parameters = null)
        {
            using (var connection = new SqliteConnection(options.ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    foreach (var parameter in parameters ?? new Dictionary<string, object>())
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    return command.ExecuteScalar();
                }
            }
        }
    }
}

namespace EPiServer.Data.SchemaUpdates
{
    public interface ISchemaUpdater
    {
        SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions);

        void Update(ConnectionStringOptions connectionStringOptions);
    }

    public class SchemaStatus
    {
        public Version DatabaseVersion { get; set; }

        public Version ApplicationRequiredVersion { get; set; }

        public bool IsUpdateRequired
        {
            get { return DatabaseVersion == null || DatabaseVersion < ApplicationRequiredVersion; }
        }
    }

    /// <summary>Runs a script batch by batch; a line holding only GO ends a batch.</summary>
    [ServiceConfiguration(typeof(ScriptExecutor))]
    public class ScriptExecutor
    {
        private readonly IDatabaseExecutor _databaseExecutor;

        public ScriptExecutor(IDatabaseExecutor databaseExecutor)
        {
            _databaseExecutor = databaseExecutor;
        }

        public void ExecuteScript(ConnectionStringOptions options, string script)
        {
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
                _databaseExecutor.ExecuteScalar(options, batch);
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.SchemaUpdater
{
    public abstract class SchemaUpdaterBase
    {
        private const string VersionTable = "CREATE TABLE IF NOT EXISTS tblMarketingConnectorSchema (ConnectorId TEXT PRIMARY KEY, Version TEXT NOT NULL)";
        private readonly IDatabaseExecutor _databaseExecutor;
        private readonly ScriptExecutor _scriptExecutor;

        protected SchemaUpdaterBase(IDatabaseExecutor databaseExecutor, ScriptExecutor scriptExecutor)
        {
            _databaseExecutor = databaseExecutor;
            _scriptExecutor = scriptExecutor;
        }

        /// <summary>Manifest name of the zip, in the connector's assembly, that holds the upgrade script.</summary>
        protected abstract string UpgradeScriptResource { get; }

        protected abstract string Version { get; }

        protected abstract IMarketingConnector _marketingConnector { get; }

        public SchemaStatus GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            var options = connectionStringOptions.First();
            _databaseExecutor.ExecuteScalar(options, VersionTable);
            var stored = _databaseExecutor.ExecuteScalar(options, "SELECT Version FROM tblMarketingConnectorSchema WHERE ConnectorId = @id",
                new Dictionary<string, object> { { "@id", _marketingConnector.Id.ToString() } }) as string;
            return new SchemaStatus
            {
                DatabaseVersion = stored == null ? null : new Version(stored),
                ApplicationRequiredVersion = new Version(Version)
            };
        }

        public void Update(ConnectionStringOptions connectionStringOptions)
        {
            var connector = _marketingConnector;
            using (var resource = connector.GetType().Assembly.GetManifestResourceStream(UpgradeScriptResource))
            {
                if (resource == null) throw new InvalidOperationException("No embedded resource " + UpgradeScriptResource);
                using (var zip = new ZipArchive(resource))
                {
                    foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName))
                        using (var reader = new StreamReader(entry.Open()))
                            _scriptExecutor.ExecuteScript(connectionStringOptions, reader.ReadToEnd());
                }
            }
            _databaseExecutor.ExecuteScalar(connectionStringOptions, VersionTable);
            _databaseExecutor.ExecuteScalar(connectionStringOptions, "INSERT OR REPLACE INTO tblMarketingConnectorSchema (ConnectorId, Version) VALUES (@id, @version)",
                new Dictionary<string, object> { { "@id", connector.Id.ToString() }, { "@version", Version } });
        }
    }
}
