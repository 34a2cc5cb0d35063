/*
 * Data holder for one Salesforce list entry: an id, a display name, a parent name and its feature
 * support flags.
 */
using EPiServer.MarketingAutomationIntegration.Domain;

namespace EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses
{
	public class SalesforceDataList : IDataList
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string ParentName { get; set; }

		public FeatureSupport FeatureSupport { get; set; }
	}
}
