/*
 * Declares the operations the Salesforce services rely on: reading the stored settings, listing
 * data lists with their columns and records, reading object definitions, looking up, listing and
 * saving objects, and checking credentials. The definition, lookup and save operations come as
 * overloads that take the object type either as a name string or as an ObjectType enum value.
 * Lookups take their criteria as field-to-value dictionaries and return a field-to-string
 * dictionary.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Contracts
{
	using System.Collections.Generic;
	using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;
	using EPiServer.MarketingAutomationIntegration.Domain;
	using ObjectType = EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses.ObjectType;

	public interface ISalesforceManager
	{
		SalesforceSettings GetSalesforceSettings();

		IEnumerable<IDataList> GetLeadActivityLists();

		IEnumerable<IDataList> GetDatabaseLists();

		IEnumerable<KeyValuePair<string, string>> GetListColumnRecords(int listId);

		IEnumerable<string> GetListColumns(int listId);

		string[] GetDefinitonNames();

		Dictionary<string, string> GetObjectDefinitions(string[] definitionNames);

		/// <summary>
		/// Same lookup as the string overload, with the object types given as enum values.
		/// </summary>
		Dictionary<string, string> GetObjectDefinitions(ObjectType[] objectTypes);

		Dictionary<string, string> GetObject(string objectType, Dictionary<string, object> lookupCriteria);

		Dictionary<string, string> GetObject(ObjectType objectType, Dictionary<string, object> lookupCriteria);

		string SaveObject(string objectType, Dictionary<string, string> objectProperties);

		/// <summary>
		/// A caller that omits the last two arguments passes an empty objectId and updateEntity
		/// false.
		/// </summary>
		string SaveObject(ObjectType objectType, Dictionary<string, string> objectProperties, string objectId = "", bool updateEntity = false);

		Dictionary<string, string> GetObjectList(string objectType, Dictionary<string, object> fieldValuepairs);

		void ValidateCredentials(SalesforceSettings settings);
	}
}
