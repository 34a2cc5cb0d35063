// The example host's start-up: what the CMS does to load the add-ons, done here by hand.
using System;
using System.Configuration;
using EPiServer.MarketingAutomationIntegration;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Salesforce;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Points the add-ons at the CRM: the SOAP proxy's two settings and the web client's
        /// redirect of *.salesforce.com, all to the given address on this machine.
        /// </summary>
        public static void PointAt(string crmAddress)
        {
            var settings = (SettingsBase)typeof(EPiServer.MarketingAutomation.Connectors.Salesforce.SalesforceService).Assembly
                .GetType("EPiServer.MarketingAutomation.SalesforceService.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["EPiServer_MarketingAutomation_SalesforceService_Salesforce_SforceService"] = crmAddress + CrmStandIn.CrmServer.SoapPath;
            settings["EPiServer_MarketingAutomation_SalesforceService_Salesforce_SforceService_Sandbox"] = crmAddress + CrmStandIn.CrmServer.SandboxSoapPath;
            WebClientHelper.SalesforceAddress = crmAddress;
        }

        /// <summary>
        /// Finds the provider by its [ServiceConfiguration], lets it register its services in a
        /// StructureMap container, and makes it the active provider.
        /// </summary>
        public static StructureMap.IContainer StartProvider()
        {
            var container = ServiceConfigurationScanner.Register(new StructureMap.Container(), typeof(SalesforceProvider).Assembly);
            var provider = container.GetInstance<IProvider>();
            provider.Init(new ServiceConfigurationContext(container));
            WorkingContext.Current.ActiveProvider = provider;
            return container;
        }

        /// <summary>The connector's container: every [ServiceConfiguration] class of part 002 and the host.</summary>
        public static IServiceProvider StartConnector()
        {
            return ServiceContainer.Build(typeof(SalesforceConnector).Assembly);
        }
    }
}
