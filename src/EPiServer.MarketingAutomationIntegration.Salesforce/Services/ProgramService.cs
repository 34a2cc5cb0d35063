/*
 * Registers an IProgramService implementation with the service locator; this class declares no
 * members of its own.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Diagnostics.CodeAnalysis;
	using EPiServer.MarketingAutomationIntegration.Domain;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ServiceConfiguration(ServiceType = typeof(IProgramService))]
	[ExcludeFromCodeCoverage]
	public class ProgramService : IProgramService
	{
	}
}
