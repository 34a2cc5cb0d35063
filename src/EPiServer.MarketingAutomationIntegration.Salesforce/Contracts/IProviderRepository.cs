/*
 * Declares a contract for reading and upserting tracking cookies and for retrieving provider
 * settings.
 */
using EPiServer.MarketingAutomationIntegration.Core;

namespace EPiServer.MarketingAutomationIntegration.Salesforce.Contracts
{
	public interface IProviderRepository
	{
		string GetTrackingCookie(string objectType);
		void UpsertTrackingCookie(string cookie, object value);
		IProviderSettings GetProviderSettings();
	}
}
