/*
 * Wraps a SalesforceService connection for the provider. It loads and unprotects the stored
 * settings, keeps a service built from them, and forwards object, definition and login calls to
 * it. The constructor builds the service when the stored credentials are complete. Before each
 * use, ValidateService rebuilds it if it is missing or has no user name, so settings stored after
 * construction are used when no usable service exists yet. It also supplies fixed lists of
 * supported Salesforce object types and maps list ids to ObjectType values for column lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;
using log4net;
using EPiServer.MarketingAutomation.Contracts.Salesforce;
using EPiServer.MarketingAutomation.Connectors.Salesforce;
using EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses;
using EPiServer.Framework.Localization;
using EPiServer.MarketingAutomationIntegration.Helpers;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Domain;

namespace EPiServer.MarketingAutomationIntegration.Salesforce.Framework
{
	public class SalesforceManager : ISalesforceManager
	{
		/// <summary>
		/// For unit testing purpose.
		/// </summary>
		private ISalesforceService _salesforceService;

		private ISalesforceService SalesforceService
		{
			get
			{
				// Rebuilds the service from stored settings if needed; if there are still no
				// usable settings, a service without credentials is created.
				ValidateService();
				return _salesforceService ?? (_salesforceService = new SalesforceService());
			}
		}

		private IProviderRepository ProviderRepository
		{
			get { return _providerRepository ?? (_providerRepository = new ProviderRepository()); }
		}

		private IProviderRepository _providerRepository;

		private ILog _log;

		private ILog Log
		{
			get { return _log ?? (_log = LogManager.GetLogger(typeof(SalesforceManager))); }
		}

		public SalesforceManager()
		{
			var salesforceSettings = GetSalesforceSettings();

			// Uses only complete credentials; a failure here is logged and swallowed, leaving the
			// field null so ValidateService tries again on first use.
			if (salesforceSettings != null && !string.IsNullOrEmpty(salesforceSettings.UserName) &&
				!string.IsNullOrEmpty(salesforceSettings.Password) &&
				!string.IsNullOrEmpty(salesforceSettings.Token))
			{
				try
				{
					_salesforceService = new SalesforceService(salesforceSettings.UserName,
						salesforceSettings.Password, salesforceSettings.Token,
						salesforceSettings.IsSandbox);
				}
				catch (Exception ex)
				{
					Log.Error("SalesforceManager constructor: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// For unit test
		/// </summary>
		/// <param name="logMock"></param>
		/// <param name="providerRepositoryMock"></param>
		/// <param name="salesforceServiceMock"></param>
		internal SalesforceManager(ILog logMock, IProviderRepository providerRepositoryMock, ISalesforceService salesforceServiceMock)
		{
			_log = logMock;
			_providerRepository = providerRepositoryMock;
			_salesforceService = salesforceServiceMock;
		}

		public SalesforceSettings GetSalesforceSettings()
		{
			try
			{
				Log.Info(" SalesforceSettings started.");
				var obj = ProviderRepository.GetProviderSettings() as SalesforceSettings;

				if (obj != null)
				{
					//Decrypt the encrypted values
					if (SecurityHelper.IsEncrypted(obj.UserName))
					{
						obj.UserName = SecurityHelper.Unprotect(ProviderName, obj.UserName);
					}

					if (SecurityHelper.IsEncrypted(obj.Password))
					{
						obj.Password = SecurityHelper.Unprotect(ProviderName, obj.Password);
					}

					if (SecurityHelper.IsEncrypted(obj.Token))
					{
						obj.Token = SecurityHelper.Unprotect(ProviderName, obj.Token);
					}
				}

				// Null when no stored record has a token.
				return obj;
			}
			catch (Exception ex)
			{
				var errormessage = string.Format("SalesforceSettings Error - {0}", ex.Message);
				Log.Error(errormessage);
				throw;
			}
			finally
			{
				Log.Info(" SalesforceSettings Ended.");
			}
		}

		public IEnumerable<IDataList> GetLeadActivityLists()
		{
			var list = new List<IDataList>
			{
				new SalesforceDataList()
				{
					// These ids run from 1 to 4, unlike GetDatabaseLists, whose ids run from 0 to
					// 4 and match GetListColumnRecords.
					Id = 1,
					Name = "Account"
				},
				new SalesforceDataList()
				{
					Id = 2,
					Name = "Campaign"
				},
				new SalesforceDataList()
				{
					Id = 3,
					Name = "Contact"
				},
				new SalesforceDataList()
				{
					Id = 4,
					Name = "Lead"
				}
			};

			return list;
		}

		public IEnumerable<IDataList> GetDatabaseLists()
		{
			var list = new List<SalesforceDataList>
			{
				new SalesforceDataList()
				{
					// Ids 0 to 4 match the switch in GetListColumnRecords; the result is sorted by
					// name: Account, Campaign, Case, Contact, Lead.
					Id = 0,
					Name = "Account",
					ParentName = "Salesforce.Account",
					FeatureSupport = new FeatureSupport()
					{
						IsSupportedInVisitorGroups = true,
						IsSupportedInDynamicContent = true
					}
				},
				new SalesforceDataList()
				{
					Id = 1,
					Name = "Campaign",
					ParentName = "Salesforce.Campaign",
					FeatureSupport = new FeatureSupport()
					{
						IsSupportedInVisitorGroups = true,
						IsSupportedInDynamicContent = true
					}
				},
				new SalesforceDataList()
				{
					Id = 2,
					Name = "Contact",
					ParentName = "Salesforce.Contact",
					FeatureSupport = new FeatureSupport()
					{
						IsSupportedInVisitorGroups = true,
						IsSupportedInDynamicContent = true
					}
				},
				new SalesforceDataList()
				{
					Id = 3,
					Name = "Lead",
					ParentName = "Salesforce.Lead",
					FeatureSupport = new FeatureSupport()
					{
						IsSupportedInVisitorGroups = true,
						IsSupportedInDynamicContent = true
					}
				},
				new SalesforceDataList()
				{
					Id = 4,
					Name = "Case",
					ParentName = "Salesforce.Case",
					FeatureSupport = new FeatureSupport()
					{
						IsSupportedInVisitorGroups = true,
						IsSupportedInDynamicContent = true
					}
				}
			};

			return list.OrderBy(d => d.Name);
		}

		public string[] GetDefinitonNames()
		{
			return SalesforceService.GetDefinitonNames();
		}

		public IEnumerable<KeyValuePair<string, string>> GetListColumnRecords(int listId)
		{
			var objectType = new List<ObjectType>();

			// An unknown list id leaves the array empty, and that empty array is still passed to
			// the service.
			switch (listId)
			{
				case 0:
					objectType.Add(ObjectType.Account);
					break;

				case 1:
					objectType.Add(ObjectType.Campaign);
					break;

				case 2:
					objectType.Add(ObjectType.Contact);
					break;

				case 3:
					objectType.Add(ObjectType.Lead);
					break;

				case 4:
					objectType.Add(ObjectType.Case);
					break;
			}

			return SalesforceService.GetObjectDefinitions(objectType.ToArray());
		}

		public IEnumerable<string> GetListColumns(int listId)
		{
			var dictColumnRecords = GetListColumnRecords(listId);

			var listColumn = new List<string>();

			// Returns only the field names, sorted; a null or empty result gives an empty list.
			if (dictColumnRecords != null && dictColumnRecords.Any())
			{
				var fieldList = dictColumnRecords.OrderBy(x => x.Key).ToList();
				fieldList.ForEach(field => listColumn.Add(field.Key));
			}

			return listColumn;
		}

		public string SaveObject(string objectType, Dictionary<string, string> objectProperties)
		{
			return SalesforceService.SaveObject(objectType, objectProperties);
		}

		public string SaveObject(ObjectType objectType, Dictionary<string, string> objectProperties,string objectId = "", bool updateEntity = false)
		{
			return SalesforceService.SaveObject(objectType, objectProperties, objectId, updateEntity);
		}

		public Dictionary<string, string> GetObjectDefinitions(string[] definitionNames)
		{
			return SalesforceService.GetObjectDefinitions(definitionNames);
		}

		public Dictionary<string, string> GetObjectDefinitions(ObjectType[] objectTypes)
		{
			return SalesforceService.GetObjectDefinitions(objectTypes);
		}

		public Dictionary<string, string> GetObject(string objectType, Dictionary<string, object> lookupCriteria)
		{
			return SalesforceService.GetObject(objectType, lookupCriteria);
		}

		public Dictionary<string, string> GetObject(ObjectType objectType, Dictionary<string, object> lookupCriteria)
		{
			return SalesforceService.GetObject(objectType, lookupCriteria);
		}

		public void ValidateCredentials(SalesforceSettings settings)
		{
			// A null settings object throws before the try, so nothing is logged for it.
			if (settings == null)
			{
				throw new NullReferenceException(" Invalid Salesforce Settings. ");
			}

			try
			{
				Log.Info(" ValidateCredentials started.");
				// Each missing credential throws a plain Exception with a message, which is logged
				// and rethrown below.
				if (string.IsNullOrEmpty(settings.UserName))
				{
					throw new Exception(" Username is required. ");
				}
				if (string.IsNullOrEmpty(settings.Password))
				{
					throw new Exception(" Password is required. ");
				}
				if (string.IsNullOrEmpty(settings.Token))
				{
					throw new Exception("Token is required. ");
				}

				// Builds a service from these credentials only when none exists or the current one
				// has no user name; the login then uses the supplied credentials either way.
				ValidateService(settings);

				// A login failure propagates, which makes the provider's SaveSettings stop before
				// anything is stored.
				SalesforceService.Login(settings.UserName, settings.Password, settings.Token, settings.IsSandbox);
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message);
				throw;
			}
			finally
			{
				Log.Info(" ValidateCredentials Ended.");
			}
		}

		[ExcludeFromCodeCoverage]
		public Dictionary<string, string> GetObjectList(string objectType, Dictionary<string, object> fieldValuepairs)
		{
			throw new NotImplementedException();
		}

		private string ProviderName
		{
			get
			{
				return LocalizationService.Current.GetString("/EPiServer/salesforce/providername");
			}
		}

		/// <summary>
		/// For unit test, when Machine is reset, _salesforceservice is null. However, settings may have been saved into Data store.
		/// Load from following sequence:
		/// Passed in Credentials
		/// Credentials from store
		/// </summary>
		/// <param name="credentials"></param>
		private void ValidateService(SalesforceSettings credentials = null)
		{
			// Rebuilds only when there is no service or it lacks a user name; credentials passed
			// in win over stored ones, and settings without a user name leave the service
			// unchanged.
			if (_salesforceService == null || (_salesforceService != null && string.IsNullOrEmpty(_salesforceService.UserName)))
			{
				var settings = credentials == null ? GetSalesforceSettings() : credentials;
				if (settings != null && !string.IsNullOrEmpty(settings.UserName))
				{
					_salesforceService = new SalesforceService(settings.UserName,
						settings.Password, settings.Token,
						settings.IsSandbox);
				}
			}
		}
	}
}
