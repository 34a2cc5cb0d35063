/*
 * Shared string constants: object names used as database identifiers, and a cookie-name format
 * string whose {0} placeholder is filled by callers.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.Constants
{
	public static class SalesforceConstants
	{
		public const string DatabaseAccount = "Account";
		public const string DatabaseCampaign = "Campaign";
		public const string DatabaseCase = "Case";
		public const string DatabaseContact = "Contact";
		public const string DatabaseLead = "Lead";
		public const string CookieName = "_salesforcemai_trk_{0}";
	}
}
