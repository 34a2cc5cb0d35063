/*
 * Registers an IScoringService implementation with the service locator. It holds a scoring model
 * name and a numeric model id as private constants.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Diagnostics.CodeAnalysis;
	using EPiServer.MarketingAutomationIntegration.Domain;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ServiceConfiguration(ServiceType = typeof(IScoringService))]
	[ExcludeFromCodeCoverage]
	public class ScoringService : IScoringService
	{
		private const string ScoringModelName = "Default";
		private const int ScoringModelId = 1;
	}
}
