/*
 * Connects Episerver XForms submissions and connector settings to Salesforce. A form post goes on
 * only if its automation data passes a check. Its fields become a dictionary, which is saved as a
 * Salesforce object whose type comes from the form's folder name, and the returned id is kept in a
 * tracking cookie. Settings come through a lazily created SalesforceManager, which loads them from
 * the data store and unprotects the credentials. SaveSettings logs in to validate them and
 * protects them before storing. SaveObject and UpsertTrackingCookie take the object type as a
 * number string and map it to the ObjectType enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EPiServer.Framework.Localization;
using EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Helpers;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.Constants;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;
using EPiServer.MarketingAutomationIntegration.Salesforce.Framework;
using EPiServer.MarketingAutomationIntegration.Salesforce.Services;
using EPiServer.MarketingAutomationIntegration.Services;
using EPiServer.ServiceLocation;
using EPiServer.XForms;
using EPiServer.XForms.Util;
using log4net;
using StructureMap;
using System.Web;

namespace EPiServer.MarketingAutomationIntegration
{
	/// <summary>
	/// Registered as the single IProvider instance, so the lazily created fields and
	/// SalesforceObjectType are shared by every caller.
	/// </summary>
	[ServiceConfiguration(typeof(IProvider), Lifecycle = ServiceInstanceScope.Singleton)]
	public class SalesforceProvider : ProviderBase
	{
		const string ProviderName = "Salesforce";

		private ISalesforceManager _salesforceManager;

		private ISalesforceManager SalesforceManager
		{
			get
			{
				// Created on first access; the SalesforceManager constructor reads the stored
				// settings and builds a service when the credentials are complete.
				return _salesforceManager ?? (_salesforceManager = new SalesforceManager());
			}
		}

		private ILog _log;

		private ILog Log
		{
			get { return _log ?? (_log = LogManager.GetLogger(typeof(SalesforceProvider))); }
		}

		private IProviderRepository _providerRepository;

		private IProviderRepository ProviderRepository
		{
			get { return _providerRepository ?? (_providerRepository = new ProviderRepository()); }
		}

		/// <summary>
		/// Holds the object type of the most recent form post; each ProcessXFormData call
		/// overwrites it.
		/// </summary>
		private string _salesforceObjectType = string.Empty;

		public string SalesforceObjectType
		{
			get { return _salesforceObjectType; }
			set { _salesforceObjectType = value; }
		}

		public SalesforceProvider()
		{
		}

		/// <summary>
		/// For testing purpose. To mock the log, ProviderRepository, SalesforceManager
		/// </summary>
		/// <param name="logMock"></param>
		/// <param name="providerRepositoryMock"></param>
		/// <param name="salesforceManagerMock"></param>
		internal SalesforceProvider(ILog logMock, IProviderRepository providerRepositoryMock, ISalesforceManager salesforceManagerMock)
		{
			_log = logMock;
			_providerRepository = providerRepositoryMock;
			_salesforceManager = salesforceManagerMock;
		}

		public override string GetDashboardUrl()
		{
			var settingsTemp = Settings as SalesforceSettings;
			// A stored user name means the connector is configured, so the Salesforce login page
			// is returned; otherwise the user is sent to the local connector settings page.
			if (settingsTemp != null && !string.IsNullOrEmpty(settingsTemp.UserName))
			{
				return "https://login.salesforce.com";
			}

			// Needs a current HTTP request. The port is always written out, so a request on the
			// default https port gives a prefix ending in ":443" before the settings path.
			var url = new Uri(HttpContext.Current.Request.Url.ToString());
			var scheme = string.Concat(url.Scheme, "://", url.Host, ":", url.Port);
			var relativeUrl = ModuleHelper.GetConnectorSettingsUrlString();
			return string.Format("{0}{1}", scheme, relativeUrl);
		}

		/// <summary>
		/// Initialize the dependencies on services.
		/// </summary>
		/// <param name="serviceConfigurationContext"></param>
		public override void Init(ServiceConfigurationContext serviceConfigurationContext)
		{
			Log.InfoFormat("Init salesforce provider with its Context and Services");
			// Maps the service interfaces to their Salesforce implementations in the StructureMap
			// container.
			serviceConfigurationContext.StructureMap().Configure(sp =>
			{
				sp.For<IListService>().Use<ListService>();
				sp.For<IProfileService>().Use<ProfileService>();
				sp.For<IProgramService>().Use<ProgramService>();
				sp.For<IScoringService>().Use<ScoringService>();
				sp.For<IAuthenticationService>().Use<AuthenticationService>();
				sp.For<IProviderServices>().Use<SalesforceProviderService>();
				sp.For<IProviderRepository>().Use<ProviderRepository>();
			});

			var config = this.Settings;
		}

		/// <summary>
		/// Gets whether the provider is enabled.
		/// </summary>
		/// <returns>true or false.</returns>
		public override bool IsReady()
		{
			var settingsTemp = this.Settings as SalesforceSettings;

			// All three credentials must be non-blank; any one that is missing or whitespace makes
			// the provider not ready.
			return settingsTemp != null && !string.IsNullOrWhiteSpace(settingsTemp.UserName) &&
				!string.IsNullOrWhiteSpace(settingsTemp.Password) && !string.IsNullOrWhiteSpace(settingsTemp.Token);
		}

		/// <summary>
		/// Gets the name of the provider.
		/// </summary>
		public override string Name
		{
			get
			{
				return LocalizationService.Current.GetString("/EPiServer/salesforce/providername");
			}
		}

		/// <summary>
		/// Handles the sending of form data to the marketing automation connector
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">XFormDataEventArgs</param>
		public override void ProcessXFormData(object sender, XFormDataEventArgs e)
		{
			var formsubmittedData = e.FormData;

			var cookieValue = this.GetAutomationData(formsubmittedData);
			// IndexOf <= 0 rejects values with no '/' and values that start with one: "a/b" goes
			// on, while "/b" and "ab" return.
			if (string.IsNullOrEmpty(cookieValue) || cookieValue.IndexOf('/') <= 0)
			{
				Log.Debug("Current XForm post does not belong to Salesforce, do nothing");
				return;
			}

			var email = string.Empty;
			var knownProperties = new Dictionary<string, string>();
			var instanceNode = ((XmlNode)formsubmittedData.Data).SelectSingleNode("//instance");
			if (instanceNode != null)
			{
				foreach (XmlNode item in instanceNode.ChildNodes)
				{
					// Decodes element names, with '~' as a placeholder: a double underscore
					// becomes one underscore and a single underscore becomes a space, so
					// "First_Name" gives "First Name" and "Custom__c" gives "Custom_c".
					var fieldName = item.Name.Replace("__", "~").Replace("_", " ").Replace("~", "_");
					// Add throws if two instance children decode to the same name.
					knownProperties.Add(fieldName, item.InnerText);
				}
			}

			// Matches case-insensitively; when no key matches, the default pair with a null key
			// comes back, and the next check catches it.
			var emailProperty = knownProperties.FirstOrDefault(kv => kv.Key.Equals("email", StringComparison.InvariantCultureIgnoreCase));
			if (!emailProperty.Equals(default(KeyValuePair<string, string>)))
			{
				if (string.IsNullOrEmpty(emailProperty.Value))
				{
					// An empty email field is dropped rather than sent, and email stays empty.
					knownProperties.Remove(emailProperty.Key);
				}
				else
				{
					//If email of profile is invalid,we should raise an argument exception
					if (!StringHelper.IsValidEmail(emailProperty.Value))
					{
						throw new ArgumentException("Could not submit form, email of profile is invalid.", "email");
					}

					email = emailProperty.Value;
				}
			}

			// An empty type (form not found) makes PushDataToConnector save nothing.
			var salesforceObjectType = this.GetSalesforceObjectType(formsubmittedData);
			_salesforceObjectType = salesforceObjectType;
			PushDataToConnector(knownProperties, salesforceObjectType, email);
		}

		public virtual string GetAutomationData(XFormData formData)
		{
			return this.GetMarketingAutomationDataFromXForm(formData);
		}

		public virtual void PushDataToConnector(Dictionary<string, string> profileAttributes, string objectType, string cookieValue = null)
		{
			if (!string.IsNullOrEmpty(objectType))
			{
				// Uses the string overload; a non-empty returned id is stored under the cookie key
				// built from the object type name.
				var objectId = SalesforceManager.SaveObject(objectType, profileAttributes);

				if (!string.IsNullOrEmpty(objectId))
				{
					var trackingCookieKey = string.Format(SalesforceConstants.CookieName, objectType);

					ProviderRepository.UpsertTrackingCookie(trackingCookieKey, objectId);
				}
			}
		}

		public override IProviderSettings Settings
		{
			// Not cached: each read goes through GetSalesforceSettings, which loads the record and
			// unprotects the credentials again.
			get { return SalesforceManager.GetSalesforceSettings(); }
		}

		public override IProviderSettings SaveSettings(IProviderSettings settings)
		{
			Log.InfoFormat("Salesforce settings have been submitted.");

			var settingsTemp = settings as SalesforceSettings;
			if (settingsTemp == null)
			{
				throw new NullReferenceException(string.Format("Settings cannot be null for {0} Provider", this.Name));
			}

			// Validation logs in with the plain credentials, so it must run before they are
			// protected below; a failed login throws and nothing is saved.
			ValidateProviderSettings(settingsTemp);

			settingsTemp.LastUpdated = DateTime.Now;

			// Changes the passed object in place, so the caller's instance then holds the
			// protected values. The purpose argument is the localized provider name, the same
			// resource SalesforceManager uses when it unprotects.
			settingsTemp.UserName = SecurityHelper.Protect(Name, settingsTemp.UserName);
			settingsTemp.Password = SecurityHelper.Protect(Name, settingsTemp.Password);
			settingsTemp.Token = SecurityHelper.Protect(Name, settingsTemp.Token);

			Log.InfoFormat("Salesforce settings have been passed to base Save settings.");

			return base.SaveSettings(settingsTemp);
		}

		public virtual void ValidateProviderSettings(IProviderSettings settings)
		{
			SalesforceManager.ValidateCredentials(settings as SalesforceSettings);
		}

		public override string GetWebTrackingCode()
		{
			return string.Empty;
		}

		public override object SaveObject(Dictionary<string, string> profileAttributes, string objectType, int listId = 0, string formName = "")
		{
			int objectid;

			// Previously the form name was used as the objecttype, that is why we need this parse
			var parseSuccess = int.TryParse(objectType, out objectid);

			if (parseSuccess)
			{
				// A numeric string is cast straight to ObjectType, and the cast does not check
				// that the number is a defined member.
				var objectidasenum = (ObjectType)objectid;

				var currentSettings = Settings;
				// With no stored settings, existing records are not updated.
				var updateEntity = currentSettings != null ? (currentSettings as SalesforceSettings).UpdateEntity : false;

				// the function is GetObjectIdFromCookie(objectType.ToString())is used to validate the cookie if it is the right one for the given 
				//objectid and existing as a whole. so the passed in objecttype should be a stringified enum of objecttype i.e Account, Campaign etc.
				return SalesforceManager.SaveObject(objectidasenum, profileAttributes, GetObjectIdFromCookie(objectidasenum.ToString()), updateEntity);
			}

			Log.Debug("Salesforce ObjectType is incorrect, cannot save object.");

			// A non-numeric type saves nothing and returns an empty string.
			return string.Empty;
		}

		public override void UpsertTrackingCookie(string cookieValue, string objectType = "")
		{
			int objectid;

			// Previously the form name was used as the objecttype, that is why we need this parse
			var parseSuccess = int.TryParse(objectType, out objectid);

			if (parseSuccess)
			{
				var objectidasenum = (ObjectType)objectid;
				// Formatting the enum inserts its member name, which matches the name SaveObject
				// reads back through GetObjectIdFromCookie. A non-numeric type is ignored without
				// logging.
				var trackingCookieKey = string.Format(SalesforceConstants.CookieName, objectidasenum);

				ProviderRepository.UpsertTrackingCookie(trackingCookieKey, cookieValue);
			}
		}

		private string GetSalesforceObjectType(XFormData formsubmittedData)
		{
			// Finds the submitted form by id among all XForms.
			var currentForm = XForm.GetForms().ToList().Where(p => p.Id.Equals(formsubmittedData.FormId)).FirstOrDefault();
			if (currentForm != null)
			{
				// The text after the last ']' is the object type, so "[Salesforce] Lead" gives
				// "Lead"; a name without ']' is used whole, trimmed.
				var folderNameList = currentForm.Folder.Name.Split(']');
				return folderNameList.LastOrDefault().Trim();
			}

			return "";
		}

		private string GetObjectIdFromCookie(string objectType)
		{
			// ProviderRepository builds the cookie key from the type name itself; a missing or
			// blank cookie gives an empty string, meaning no known record id.
			string objectId = string.Empty;

			var trackingCookieValue = ProviderRepository.GetTrackingCookie(objectType);

			if (!string.IsNullOrWhiteSpace(trackingCookieValue))
			{
				objectId = trackingCookieValue;
			}

			return objectId;
		}
	}
}
