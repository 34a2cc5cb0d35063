/*
 * Salesforce connection settings kept in the dynamic data store, with credentials, sandbox and
 * update flags and the time of the last save.
 */
using System;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses
{
	[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
	public class SalesforceSettings : IProviderSettings, IDynamicData
	{
		public Identity Id { get; set; }

		/// <summary>
		/// The provider stores UserName, Password and Token protected, and SalesforceManager
		/// unprotects them when it loads them.
		/// </summary>
		public string UserName { get; set; }

		public string Password { get; set; }

		public string Token { get; set; }

		public DateTime LastUpdated { get; set; }

		public bool IsSandbox { get; set; }

		public bool UpdateEntity { get; set; }
	}
}
