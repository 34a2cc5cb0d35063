/*
 * Declares what callers need from the CRM: log in, list object type names, read field names for
 * object types, fetch one record by a field value, and create or update a record. Most of these
 * take the object as a free-text name or as an ObjectType.
 */
using System.Collections.Generic;
using EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses;

namespace EPiServer.MarketingAutomation.Contracts.Salesforce
{
    /// <summary>
    /// The SOAP service as the marketing-automation provider uses it.
    /// </summary>
    public interface ISalesforceService
    {
        string UserName { get; }

        void Login(string username, string password, string token, bool isSandbox = false);

        string[] GetDefinitonNames();

        Dictionary<string, string> GetObjectDefinitions(string[] objectNames);

        Dictionary<string, string> GetObjectDefinitions(ObjectType[] objectTypes);

        Dictionary<string, string> GetObject(string objectName, Dictionary<string, object> fieldIdAndValue);

        Dictionary<string, string> GetObject(ObjectType objectType, Dictionary<string, object> fieldIdAndValue);

        string SaveObject(string objectType, Dictionary<string, string> fieldValuepairs);

        string SaveObject(ObjectType objectType, Dictionary<string, string> fieldValuepairs, string objectId = "", bool updateEntity = false);
    }
}
