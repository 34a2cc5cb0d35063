/*
 * Builds a Profile for the current visitor from a Salesforce object. The visitor's object id is
 * taken from the tracking cookie stored under that object type's name. The object is fetched by id
 * through the Salesforce manager, and its fields are copied into the profile. The parameterless
 * overload and GetCurrentProfileFromSource both route into GetCurrentProfile(int). A null result
 * means no cookie was found or the lookup returned no fields.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using log4net;
	using EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses;
	using EPiServer.MarketingAutomationIntegration.Core;
	using EPiServer.MarketingAutomationIntegration.Domain;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Framework;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ServiceConfiguration(ServiceType = typeof(IProfileService))]
	[ExcludeFromCodeCoverage]
	public class ProfileService : IProfileService
	{
		IProviderRepository _providerRepository;
		private IProviderRepository ProviderRepository { get { return _providerRepository ?? (_providerRepository = new ProviderRepository()); } }

		ISalesforceManager _salesforceManager;
		private ISalesforceManager SalesforceManager { get { return _salesforceManager ?? (_salesforceManager = new SalesforceManager()); } }

		ILog _log;
		private ILog Log { get { return _log ?? (_log = LogManager.GetLogger(typeof(ProfileService))); } }

		public ProfileService()
		{

		}

		/// <summary>
		/// Arguments passed as null fall back to the lazy defaults on first use.
		/// </summary>
		internal ProfileService(ILog log, IProviderRepository providerRepository, ISalesforceManager salesforceManager)
		{
			_log = log;
			_providerRepository = providerRepository;
			_salesforceManager = salesforceManager;
		}

		public Profile GetCurrentProfile()
		{
			// Without a source, the lookup defaults to the Lead object type.
			return GetCurrentProfile((int)ObjectType.Lead);
		}

		public Profile GetCurrentProfile(int sourceId)
		{
			// Any int is accepted. For a value not defined in ObjectType, ToString yields the
			// number itself, so 99 becomes "99" and is used as the cookie key.
			var profileType = (ObjectType)sourceId;
			var type = profileType.ToString();
			var id = ProviderRepository.GetTrackingCookie(type);

			if (id == null)
				return null;

			// The cookie value becomes the lookup criterion under the key "id".
			Dictionary<string, object> lookupCriteria = new Dictionary<string, object>() { { "id", id } };
			Dictionary<string, string> lstFields = SalesforceManager.GetObject(profileType, lookupCriteria);

			// A null or empty field set is treated like a missing profile.
			if (lstFields != null && lstFields.Any())
			{
				var lstColumns = new Dictionary<string, object>();
				string email = string.Empty;
				long longId = 0;

				foreach (var field in lstFields)
				{
					lstColumns.Add(field.Key, field.Value);
					// Keys are compared after lower-casing, so "Email" and "EMAIL" both match.
					if (field.Key.ToLower() == "email") { email = field.Value; }
					// If the id does not parse as a long, TryParse leaves longId at 0. For
					// example, a non-numeric id gives Id = 0, and the raw value stays in Columns.
					if (field.Key.ToLower() == "id") { long.TryParse(field.Value, out longId); }
				}

				// Columns keeps every returned field, including id and email.
				return new Profile { Id = longId, Email = email, Columns = lstColumns };
			}

			return null;
		}

		public Profile GetCurrentProfileFromSource(int sourceId)
		{
			return GetCurrentProfile(sourceId);
		}


		/// <summary>
		/// Maps Account, Campaign and Contact to their names. Lead and every other value, including
		/// undefined ones, map to "Lead".
		/// </summary>
		private static string GetObjectType(int sourceId)
		{
			string sObjectType = string.Empty;

			ObjectType objectType = (ObjectType)sourceId;
			switch (objectType)
			{
				case ObjectType.Account:
					sObjectType = "Account";
					break;
				case ObjectType.Campaign:
					sObjectType = "Campaign";
					break;
				case ObjectType.Contact:
					sObjectType = "Contact";
					break;
				case ObjectType.Lead:
				default:
					sObjectType = "Lead";
					break;
			}

			return sObjectType;
		}

	}
}
