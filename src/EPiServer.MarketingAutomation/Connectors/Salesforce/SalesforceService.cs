using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web;
using System.Xml;
using EPiServer.MarketingAutomation.Contracts.Salesforce;
using log4net;
using EPiServer.MarketingAutomation.SalesforceService.Salesforce;
using EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses;

namespace EPiServer.MarketingAutomation.Connectors.Salesforce {
    /// <summary>
    /// This service is responsible for interacting with the Salesforce APIs
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SalesforceService : ISalesforceService {
        /// <summary>
        /// The Log
        /// </summary>
        private ILog _log;
        private static object LockObject = new object();
        /// <summary>
        /// Gets the log.
        /// </summary>
        /// <value>The log.</value>
        private ILog Log
        {
            get
            {
                // The logger is created lazily unless the test constructor has already injected
                // one.
                if (_log == null)
                {
                    _log = LogManager.GetLogger(typeof(SalesforceService));
                }

                return _log;
            }
        }

        /// <summary>
        /// The salesforceservice
        /// </summary>
        private SforceService Salesforcewebservice;

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>The name of the user.</value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>The token.</value>
        public string Token { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SalesforceService" /> class.
        /// </summary>
        public SalesforceService()
        {
            Salesforcewebservice = new SforceService();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SalesforceService" /> class.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="token">The token.</param>
        public SalesforceService(string username, string password, string token, bool isSandbox) {
            Salesforcewebservice = new SforceService();
            Login(username, password, token, isSandbox);
        }

        /// <summary>
        /// This Constructor is used only during Unit Testing
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <param name="token">token</param>
        /// <param name="isSandbox">sandbox</param>
        /// <param name="_salesforceproxy">salesforceproxy</param>
        /// <param name="_logmock">logmock</param>
        internal SalesforceService(string username, string password, string token, bool isSandbox, SforceService _salesforceproxy, ILog _logmock) {
            // The injected proxy replaces the real SOAP client, so Login and every later call go
            // through it.
            Salesforcewebservice = _salesforceproxy;
            _log = _logmock;
            Login(username, password, token, isSandbox);
        }

        /// <summary>
        /// Logs the specified username.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="token">The token.</param>
        /// <param name="isSandbox">The isSandbox.</param>
        /// <exception cref="System.ApplicationException">Salesforce password has expired</exception>
        public void Login(string username, string password, string token, bool isSandbox = false) {
            // The login result is cached per web request in HttpContext.Items, so every instance
            // created during one request shares a single session. This requires
            // HttpContext.Current to be non-null, so Login cannot run outside an ASP.NET request.
            var loginResult = HttpContext.Current.Items["SF_Login_Result"] as LoginResult;
            // The lock object is static, so logins are serialised across all instances and
            // threads. Only the login call itself is guarded, not applying the result below.
            lock (LockObject) {
                try {
                    // This sets TLS 1.2 for the whole process, not just this proxy, and it runs on
                    // every Login call.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    if (loginResult == null) {
                        // The sandbox URL only matters for the login call. Afterwards the proxy is
                        // pointed at the serverUrl returned by the login.
                        if (isSandbox) {    
                            Salesforcewebservice.Url =
                                EPiServer.MarketingAutomation.SalesforceService.Properties.Settings.Default
                                    .EPiServer_MarketingAutomation_SalesforceService_Salesforce_SforceService_Sandbox;
                        }
                        // The SOAP login expects the security token appended directly to the
                        // password, for example "secret" + "AbC123" becomes "secretAbC123".
                        loginResult = Salesforcewebservice.login(username, (password + token));
                    }
                }
                catch (System.Exception ex) {
                    Log.ErrorFormat("Could not connect to Salesforce: " + ex.Message);
                    // Only the message is kept, so callers receive an ApplicationException without
                    // the original exception type or stack.
                    throw new System.ApplicationException(ex.Message);
                }
            }

            // This block runs for a cached result as well as a fresh one. A cached session still
            // has to be copied onto this instance's own proxy, because a new SforceService starts
            // with no URL or header.
            if (loginResult != null) {
                // An expired password makes Login throw before the session is applied or cached,
                // so the next call in the same request tries to log in again.
                if (loginResult.passwordExpired) {
                    throw new ApplicationException("Salesforce password has expired");
                }

                var sessionHeader = new SessionHeader();
                sessionHeader.sessionId = loginResult.sessionId;
                // All later calls go to the instance server returned by the login, not to the
                // login endpoint.
                Salesforcewebservice.Url = loginResult.serverUrl;
                Salesforcewebservice.SessionHeaderValue = sessionHeader;
                // The result is stored only after it passes the expiry check.
                HttpContext.Current.Items["SF_Login_Result"] = loginResult;
            }
        }

        /// <summary>
        /// Logouts this instance.
        /// </summary>
        public void Logout() {
            try {
                // Logout failures are only logged. After a logout the session cached for the
                // request is dropped, so a later Login in the same request signs in again.
                Salesforcewebservice.logout();
                HttpContext.Current.Items.Remove("SF_Login_Result");
            }
            catch (System.Exception ex) {
                Log.ErrorFormat("Could not connect to Salesforce: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the name of the defiton.
        /// </summary>
        /// <returns>The salesforce API names</returns>
        public string[] GetDefinitonNames() {
            var sfResult = this.Salesforcewebservice.describeGlobal();
            return sfResult.sobjects.Select(sobj => sobj.name).ToArray();
        }

        /// <summary>
        /// Gets the object definitions.
        /// </summary>
        /// <param name="objectNames">The objectnames.</param>
        /// <returns>Salesforce Definitions</returns>
        public System.Collections.Generic.Dictionary<string, string>
            GetObjectDefinitions(string[] objectNames) {
            var sfDictionary = new System.Collections.Generic.Dictionary<string, string>();
            var sfResult = this.Salesforcewebservice.describeSObjects(objectNames);
            foreach (var sfItem in sfResult)
            {
                foreach (var field in sfItem.fields)
                {
                    // When several object names are described, a field name that appears in more
                    // than one of them (for example Id) is kept once.
                    sfDictionary[field.name] = field.name;
                }
            }

            return sfDictionary;
        }


        /// <summary>
        /// Gets the object definitions.
        /// </summary>
        /// <param name="objectTypes">The object type.</param>
        /// <returns>Salesforce Definitions</returns>
        public System.Collections.Generic.Dictionary<string, string>
            GetObjectDefinitions(ObjectType[] objectTypes) {
            var sfDictionary = new System.Collections.Generic.Dictionary<string, string>();
            var ObjectTypes = objectTypes.Select(a => a.ToString()).ToArray();

            var sfResult = this.Salesforcewebservice.describeSObjects(ObjectTypes);
            foreach (var sfItem in sfResult) {
                // Only createable fields are kept. Because of this, GetObject with an ObjectType
                // selects just those fields, not every field.
                var createableFields = sfItem.fields.Where(field => field.createable);

                foreach (var field in createableFields) {
                    sfDictionary.Add(field.name, field.name);
                }
            }

            return sfDictionary;
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        /// <param name="objectName">Object Name</param>
        /// <param name="fieldIdAndValue">Parameter as Key Pair</param>
        /// <returns>Salesforce object values as dictionary</returns>
        public Dictionary<string, string> GetObject(string objectName, Dictionary<string, object> fieldIdAndValue) {
            var sfDictionary = new System.Collections.Generic.Dictionary<string, string>();
            // Only the first entry of fieldIdAndValue is used and any others are ignored. The
            // dictionary must contain at least one entry with a non-null value, or ToString
            // throws.
            var parameterValue = EscapeSoqlValue(fieldIdAndValue.FirstOrDefault().Value.ToString());
            var fieldName = fieldIdAndValue.FirstOrDefault().Key;
            var query = "SELECT {0} FROM {1} WHERE {2}";
            var condition = string.Format("{0} = '{1}'", fieldName, parameterValue); 

            var sfFields = GetSalesforceFields(objectName);
            var query2 = string.Format(query, sfFields, objectName, condition);

            // query leaves out deleted and archived records. Only the first record returned is
            // read below.
            var result = Salesforcewebservice.query(query2);
            // Handle result count
            int recordCount = result.records != null && result.records.Length > 0 ? result.records.Length : 0;
            // If nothing matches, the method returns an empty dictionary rather than null.
            if (recordCount > 0) { 

                var xmlElements = result.records[0].Any.ToList();
                
                // The field list was joined with ", ", so every item after the first starts with a
                // space. For example, "Id, Name" splits into "Id" and " Name", which is why the
                // names are trimmed when compared and when used as keys.
                var Fieldlist = sfFields.Split(',');
                foreach (var fieldlistitem in Fieldlist) {
                    string fieldvalue = string.Empty;
                    
                    // Field names are matched against element names case-insensitively.
                    var elem = xmlElements.Find(x => x.LocalName.ToLower().Trim() == fieldlistitem.ToLower().Trim());
                    if (elem != null) {
                        // InnerText undoes entity escapes, so a stored value of "A & B" comes back
                        // as "A & B".
                        fieldvalue = elem.InnerText;    
                    }

                    // A field that is missing from the returned record, for example a null field,
                    // is mapped to an empty string, so every selected field always has a key.
                    sfDictionary.Add(fieldlistitem.Trim(), fieldvalue);
                }
            }

            return sfDictionary;
        }

        /// <summary>
        /// Gets the object.
        /// </summary>
        /// <param name="objectType">Object Type</param>
        /// <param name="fieldIdAndValue">Parameter as Key Pair</param>
        /// <returns>Salesforce object values as dictionary</returns>
        public Dictionary<string, string> GetObject(ObjectType objectType, Dictionary<string, object> fieldIdAndValue) {
            var sfDictionary = new System.Collections.Generic.Dictionary<string, string>();
            // Only the first entry is used, and it must have a non-null value.
            var parameterValue = EscapeSoqlValue(fieldIdAndValue.FirstOrDefault().Value.ToString());
            var fieldName = fieldIdAndValue.FirstOrDefault().Key;
            var query = "SELECT {0} FROM {1} WHERE {2}";
            var condition = string.Format("{0} = '{1}'", fieldName, parameterValue);

            var sfFields = GetSalesforceFields(objectType);
            var query2 = string.Format(query, sfFields, objectType.ToString(), condition);

            // Deleted and archived records are left out, and only the first match is read.
            var result = Salesforcewebservice.query(query2);
            // Handle result count
            int recordCount = result.records != null && result.records.Length > 0 ? result.records.Length : 0;
            if (recordCount > 0) {

                var xmlElements = result.records[0].Any.ToList();

                var Fieldlist = sfFields.Split(',');
                foreach (var fieldlistitem in Fieldlist) {
                    string fieldvalue = string.Empty;

                    // Names are compared case-insensitively after trimming the leading space left
                    // by the ", " join.
                    var elem = xmlElements.Find(x => x.LocalName.ToLower().Trim() == fieldlistitem.ToLower().Trim());
                    if (elem != null) {
                        fieldvalue = elem.InnerText;
                    }

                    sfDictionary.Add(fieldlistitem.Trim(), fieldvalue);
                }
            }

            return sfDictionary;
        }

        /// <summary>
        /// Saves the object.
        /// </summary>
        /// <param name="objectType">Name of the object</param>
        /// <param name="fieldValuepairs">Parameters</param>
        /// <returns>Successful/Failure</returns>
        public string SaveObject(string objectType, System.Collections.Generic.Dictionary<string, string> fieldValuepairs) {
            var result = string.Empty;
            try {
                var sObject = new sObject();
                var doc = new XmlDocument();
                var xmlElementList = new List<XmlElement>();
                foreach (var keypair in fieldValuepairs) {
                    var element = doc.CreateElement(keypair.Key);
                    // InnerText escapes XML special characters. A null value throws here, which
                    // the catch block turns into an empty result.
                    element.InnerText = keypair.Value.ToString();
                    xmlElementList.Add(element);
                }

                sObject.Any = xmlElementList.ToArray();
                // A null or empty type creates a Lead.
                if (string.IsNullOrEmpty(objectType))
                {
                    objectType = "Lead";
                }

                sObject.type = objectType;

                var sObjectList = new List<sObject>();
                sObjectList.Add(sObject);
                var saveResults = Salesforcewebservice.create(sObjectList.ToArray());
                // Exactly one object is sent, so only the first result is checked. On failure the
                // caller receives an empty string instead of an exception.
                if (!saveResults[0].success)
                {
                    Log.ErrorFormat("Error saving Salesforce Lead or Contact");
                }
                else {
                    result = saveResults[0].id;
                }
            }
            catch (System.Exception ex)
            {
                // No exception escapes this method. An empty string is the only failure signal.
                Log.ErrorFormat("Error saving Salesforce Lead or Contact:" + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Saves the object.
        /// </summary>
        /// <param name="objectType">Name of the object</param>
        /// <param name="fieldValuepairs">Parameters</param>
        /// <returns>Successful/Failure</returns>
        public string SaveObject(ObjectType objectType, System.Collections.Generic.Dictionary<string, string> fieldValuepairs, string objectId = "", bool updateEntity = false)
        {
            var objectTypeString = objectType.ToString();
            var result = string.Empty;
            try
            {
                var sObject = new sObject();
                var doc = new XmlDocument();
                var xmlElementList = new List<XmlElement>();
                foreach (var keypair in fieldValuepairs) {
                    var element = doc.CreateElement(keypair.Key);
                    element.InnerText = keypair.Value.ToString();
                    xmlElementList.Add(element);
                }

                sObject.Any = xmlElementList.ToArray();
                if (string.IsNullOrEmpty(objectTypeString)) {
                    objectTypeString = "Lead";
                }

                sObject.type = objectTypeString;
                if (!string.IsNullOrWhiteSpace(objectId)) {
                    if (updateEntity) {
                        sObject.Id = objectId;
                    }                    
                }

                var sObjectList = new List<sObject> {sObject};

                SaveResult[] saveResults;
                // An update happens only when objectId is non-blank and updateEntity is true. If
                // an id is given without updateEntity, a new record is created and the id is
                // ignored.
                if (!string.IsNullOrWhiteSpace(objectId) && updateEntity) {
                    saveResults = Salesforcewebservice.update(sObjectList.ToArray());
                }
                else {
                    saveResults = Salesforcewebservice.create(sObjectList.ToArray());
                }

                                
                if (!saveResults[0].success) {
                    Log.ErrorFormat("Error saving Salesforce Object");
                }
                else {
                    result = saveResults[0].id;
                }
            }
            catch (System.Exception ex) {
                // Failures are logged and swallowed, and the caller receives an empty string.
                Log.ErrorFormat("Error saving Salesforce Object:" + ex.Message);
            }

            return result;
        }
        
        #region private methods

        /// <summary>
        /// Gets the saleforce fields.
        /// </summary>
        /// <returns>Comma separated Fieldnames</returns>
        private string GetSalesforceFields(string objectName)
        {
            var objectTypes = new List<string>();
            if (!string.IsNullOrEmpty(objectName)) {
                objectTypes.Add(objectName);
                var dictResult = this.GetObjectDefinitions(objectTypes.ToArray());
                var returnResult = dictResult.Select(p => p.Key).ToArray();

                return string.Join(", ", returnResult);
            } else {
                // An empty objectName describes every object type in the org. The result is the
                // union of all their field names, each name once.
                var dictResult = this.GetObjectDefinitions(this.GetDefinitonNames());
                var returnResult = dictResult.Select(p => p.Key).ToArray();
                return string.Join(", ", returnResult);
            }
        }


        /// <summary>
        /// Gets the saleforce fields.
        /// </summary>
        /// <returns>Comma separated Fieldnames</returns>
        private string GetSalesforceFields(ObjectType objectType) {
            var objectTypes = new List<ObjectType>();
            objectTypes.Add(objectType);
            var dictResult = this.GetObjectDefinitions(objectTypes.ToArray());
            var returnResult = dictResult.Select(p => p.Key).ToArray();
            return string.Join(", ", returnResult);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SOQL string literal.
        /// </summary>
        /// <returns>Escaped value</returns>
        private static string EscapeSoqlValue(string value) {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, O'Brien becomes O\'Brien and a\b becomes
            // a\\b. A null value becomes an empty literal.
            return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        #endregion
    }
}
