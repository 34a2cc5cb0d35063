/*
 * Reads and writes Salesforce tracking cookies through Utilities, and loads or deletes the stored
 * SalesforceSettings records in the dynamic data store.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.Constants;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.ServiceLocation;

namespace EPiServer.MarketingAutomationIntegration.Salesforce.Framework
{
	[ServiceConfiguration(typeof(IProviderRepository))]
	[ExcludeFromCodeCoverage]
	public class ProviderRepository : IProviderRepository
	{
		public string GetTrackingCookie(string objectType)
		{
			// Builds the key from the object type name, as callers of UpsertTrackingCookie do with
			// the key they pass.
			var trackingCookieKey = string.Format(SalesforceConstants.CookieName, objectType);

			return Utilities.GetTrackingCookie(trackingCookieKey);
		}

		public string GetTrackingCookie(int objectId)
		{
			throw new System.NotImplementedException();
		}

		public string GetTrackingCookie()
		{
			throw new System.NotImplementedException();
		}

		/// <summary>
		/// Takes the full cookie key, not an object type.
		/// </summary>
		public void UpsertTrackingCookie(string cookie, object value)
		{
			Utilities.UpsertTrackingCookie(cookie, value);
		}

		public IProviderSettings GetProviderSettings()
		{
			var allAccounts = DynamicDataStoreFactory.Instance.GetStore(typeof(SalesforceSettings)).LoadAll<SalesforceSettings>();

			// Returns the first stored record that has a token, or null if there is none; records
			// without a token are skipped.
			return allAccounts.FirstOrDefault(x => x.Token != null);
		}

		public void DeleteProviderSettings(Identity Id)
		{
			var store = DynamicDataStoreFactory.Instance.GetStore(typeof(SalesforceSettings));
			store.Delete(Id);
		}
	}
}
