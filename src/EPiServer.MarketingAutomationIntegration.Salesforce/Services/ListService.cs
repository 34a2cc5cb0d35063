/*
 * Serves list and database data for the Salesforce provider by delegating each call to an
 * ISalesforceManager. The manager, log and working context are created lazily on first use unless
 * they were supplied through the internal constructor. Only the contact-list path checks that the
 * active provider is a ready Salesforce provider. The remaining methods pass straight through to
 * the manager.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Services
{
	using System.Collections.Generic;
	using log4net;
	using EPiServer.MarketingAutomationIntegration.Core;
	using EPiServer.MarketingAutomationIntegration.Domain;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Framework;
	using EPiServer.MarketingAutomationIntegration.Services;
	using EPiServer.ServiceLocation;

	[ServiceConfiguration(ServiceType = typeof(IListService))]
	public class ListService : IListService
	{
		ILog _log;
		private ILog Log { get { return _log ?? (_log = LogManager.GetLogger(typeof(ListService))); } }

		IWorkingContext _workingContext;
		/// <summary>
		/// The context is read from WorkingContext.Current once and then cached, so this instance
		/// does not see later changes to Current.
		/// </summary>
		IWorkingContext workingContext { get { return _workingContext ?? (_workingContext = WorkingContext.Current); } }

		ISalesforceManager _salesforceManager;
		private ISalesforceManager SalesforceManager { get { return _salesforceManager ?? (_salesforceManager = new SalesforceManager()); } }

		public ListService()
		{

		}

		/// <summary>
		/// Any argument passed as null falls back to its lazy default on first use, because each
		/// property tests its field with ??.
		/// </summary>
		internal ListService(ILog log, ISalesforceManager salesforceManager, IWorkingContext workingContext)
		{
			_log = log;
			_salesforceManager = salesforceManager;
			_workingContext = workingContext;
		}

		public IEnumerable<IDataList> GetContactLists()
		{
			var activeProvider = workingContext.ActiveProvider;

			// Both conditions are required. Otherwise the method returns null rather than an empty
			// sequence, so callers must check for null.
			if (activeProvider is SalesforceProvider && activeProvider.IsReady())
			{
				return SalesforceManager.GetLeadActivityLists();
			}

			return null;
		}

		public IEnumerable<IDataList> GetDatabaseLists()
		{
			// Unlike GetContactLists, this does not check the active provider.
			return SalesforceManager.GetDatabaseLists();
		}

		public IEnumerable<KeyValuePair<string, string>> GetListColumnRecords(int listId)
		{
			return SalesforceManager.GetListColumnRecords(listId);
		}

		public IEnumerable<string> GetListColumns(int listId)
		{
			return SalesforceManager.GetListColumns(listId);
		}

		/// <summary>
		/// Gives the same result as GetDatabaseLists.
		/// </summary>
		public IEnumerable<IDataList> GetDatabases()
		{
			return SalesforceManager.GetDatabaseLists();
		}

		/// <summary>
		/// No filtering is applied; this returns exactly what GetListColumns returns.
		/// </summary>
		public IEnumerable<string> GetFilteredListColumns(int listId)
		{
			return GetListColumns(listId);
		}

		/// <summary>
		/// Inherits GetContactLists' null result when the Salesforce provider is not active or not
		/// ready.
		/// </summary>
		public IEnumerable<IDataList> GetLists()
		{
			return GetContactLists();
		}
	}
}
