/*
 * Registers the Salesforce connector's database schema updater. It gives the base class the
 * embedded upgrade-script resource name, a version string and a connector instance. Its explicit
 * ISchemaUpdater methods pass status checks and updates straight to the base implementation.
 */
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.SchemaUpdater;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Episerver.Marketing.Connector.Salesforce.SchemaUpdater
{
    [ServiceConfiguration(typeof(ISchemaUpdater))]
    [ExcludeFromCodeCoverage]
    public class SchemaUpdater : SchemaUpdaterBase, ISchemaUpdater
    {
        protected override string UpgradeScriptResource => "Episerver.Marketing.Connector.Salesforce.SchemaUpdater.UpgradeScript.zip";
        protected override string Version => "4.1.0";

        /// <summary>
        /// Builds a new SalesforceConnector from the current service locator on every read,
        /// resolving its constructor dependencies through ActivatorUtilities.
        /// </summary>
        protected override IMarketingConnector _marketingConnector => ActivatorUtilities.CreateInstance<SalesforceConnector>(ServiceLocator.Current);

        public SchemaUpdater(IDatabaseExecutor databaseHandler, ScriptExecutor scriptExecutor) : base(databaseHandler, scriptExecutor)
        {
        }

        SchemaStatus ISchemaUpdater.GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            return GetStatus(connectionStringOptions);
        }
        void ISchemaUpdater.Update(ConnectionStringOptions connectionStringOptions)
        {
            Update(connectionStringOptions);
        }
    }
}
