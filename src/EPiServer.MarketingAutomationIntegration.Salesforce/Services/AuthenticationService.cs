/*
 * Registers an IAuthenticationService implementation with the service locator; this class adds no
 * members of its own.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Diagnostics.CodeAnalysis;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ExcludeFromCodeCoverage]
	[ServiceConfiguration(ServiceType = typeof(IAuthenticationService))]
	public class AuthenticationService : IAuthenticationService
	{
	}
}
