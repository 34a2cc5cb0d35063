/*
 * Plugs the Salesforce connector into the shared schema update mechanism. The base class receives
 * the embedded resource name of the zipped upgrade script, the schema version 4.1.0 and a
 * connector instance, and it does the actual status check and upgrade. ServiceConfiguration
 * registers the class as ISchemaUpdater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.SchemaUpdater;

namespace Episerver.Marketing.Connector.Salesforce.SchemaUpdater
{
    [ExcludeFromCodeCoverage]
    [ServiceConfiguration(typeof(ISchemaUpdater))]
    public class SchemaUpdater : SchemaUpdaterBase, ISchemaUpdater
    {
        /// <summary>
        /// The connector property creates a new SalesforceConnector through ActivatorUtilities on
        /// every read, resolving its constructor arguments from ServiceLocator.Current.
        /// </summary>
        public SchemaUpdater(IDatabaseExecutor databaseHandler, ScriptExecutor scriptExecutor) : base(databaseHandler, scriptExecutor)
        { }

        /// <inheritdoc />
        protected override string UpgradeScriptResource => $"Episerver.Marketing.Connector.Salesforce.SchemaUpdater.UpgradeScript.zip";

        /// <inheritdoc />
        protected override string Version => "4.1.0";

        /// <inheritdoc />
        protected override IMarketingConnector _marketingConnector => ActivatorUtilities.CreateInstance<SalesforceConnector>(ServiceLocator.Current);

        /// <summary>
        /// The explicit interface members forward straight to the base implementation, so calls
        /// through ISchemaUpdater and through the base class behave alike.
        /// </summary>
        SchemaStatus ISchemaUpdater.GetStatus(IEnumerable<ConnectionStringOptions> connectionStringOptions)
        {
            return base.GetStatus(connectionStringOptions);
        }

        void ISchemaUpdater.Update(ConnectionStringOptions connectionStringOptions)
        {
            base.Update(connectionStringOptions);
        }
    }
}
