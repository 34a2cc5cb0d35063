/*
 * Groups the provider's five services into one IProviderServices object registered with the
 * service locator. Each service arrives through the constructor and is exposed through a property
 * with a private setter, so the set cannot be changed after construction.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Diagnostics.CodeAnalysis;
	using EPiServer.MarketingAutomationIntegration.Core;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ServiceConfiguration(ServiceType = typeof(IProviderServices))]
	[ExcludeFromCodeCoverage]
	public class SalesforceProviderService : IProviderServices
	{
		public IAuthenticationService AuthenticationService { get; private set; }
		public IListService ListService { get; private set; }
		public IProfileService ProfileService { get; private set; }
		public IProgramService ProgramService { get; private set; }
		public IScoringService ScoringService { get; private set; }

		/// <summary>
		/// The arguments are stored exactly as given; none is checked for null.
		/// </summary>
		public SalesforceProviderService(IListService listService, IProfileService profileService, IProgramService programService, IScoringService scoringService, IAuthenticationService authenticationService)
		{
			ListService = listService;
			ProfileService = profileService;
			ProgramService = programService;
			ScoringService = scoringService;
			AuthenticationService = authenticationService;
		}
	}
}
