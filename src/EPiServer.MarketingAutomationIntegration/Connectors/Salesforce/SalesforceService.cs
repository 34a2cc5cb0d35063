using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;
using log4net;
using EPiServer.MarketingAutomationIntegration.Contracts.Salesforce;
using EPiServer.MarketingAutomationIntegration.SalesforceService.Salesforce;

namespace EPiServer.MarketingAutomationIntegration.Connectors.Salesforce
{
    public class SalesforceService : ISalesforceService
    {
        private ILog _log;
        private readonly ISalesforceProxy Salesforcewebservice;

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Token { get; private set; }


        private ILog Log { get { return _log ?? (_log = LogManager.GetLogger(typeof(SalesforceService))); } }

        /// <summary>
        /// Constructor.
        /// No login performed with this constructor, Login probably needs to be called before calling this service
        /// </summary>
        public SalesforceService()
        {
            Salesforcewebservice = new SforceService();
        }

        /// <summary>
        /// Constructor. Logs in to the Salesforce environment
        /// </summary>
        public SalesforceService(string username, string password, string token)
        {
            Salesforcewebservice= new SforceService();
            Login(username, password, token);
        }

        internal SalesforceService(string username, string password, string token, ISalesforceProxy _salesforceproxy, ILog _logmock)
        {
            Salesforcewebservice = _salesforceproxy;
            _log = _logmock;
            Login(username, password, token);
        }

        /// <summary>
        /// Sets up the connection to Salesforce 
        /// </summary>
        public void Login(string username, string password, string token)
        {
            LoginResult loginResult = null;
            // The lock is static, so login calls across all instances are serialized, but the Url
            // and session header are assigned outside it.
            lock (LockObject)
            {
                try
                {
                    // The security token is appended directly to the password; the service expects
                    // them as one concatenated secret.
                    loginResult = Salesforcewebservice.login(username, password + token);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Could not connect to Salesforce: " +ex.Message);
                    throw;
                }

                // If login threw, the error is logged and passed on to the caller, so this line
                // runs only with a result.
                if (loginResult.passwordExpired) { throw new ApplicationException("Password has expired");  }
            }

            SessionHeader sh = new SessionHeader();
            sh.sessionId = loginResult.sessionId;
            // Later calls must go to the server URL returned by login, not the login endpoint, and
            // carry the session id in the SOAP header; both are set only after a successful login.
            Salesforcewebservice.Url = loginResult.serverUrl;
            Salesforcewebservice.SessionHeaderValue = sh;

        }

        /// <summary>
        /// Logs out the user from Salesforce
        /// </summary>
        public void Logout()
        {
            try
            {
                Salesforcewebservice.logout();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Could not connect to Salesforce: " + ex.Message);
            }
        }

        /// <summary>
        /// Get the defined object definitions belonging to the client instance
        /// </summary>
        public string[] GetDefinitonNames()
        {
            DescribeGlobalResult dgr = Salesforcewebservice.describeGlobal();

            return dgr.sobjects.Select(sobj => { return sobj.name; }).ToArray();
        }

        /// <summary>
        /// Keys and values are both the field name. A field name that two requested objects
        /// share, e.g. "Id", is kept once.
        /// </summary>
        public Dictionary<string, string> GetObjectDefinitions(string[] objectNames)
        {
            Dictionary<string, string> keyvalues = new Dictionary<string, string>();

            DescribeSObjectResult[] definitionresults = Salesforcewebservice.describeSObjects(objectNames);

            foreach (var def in definitionresults)
            {
                foreach (var field in def.fields)
                {
                    keyvalues[field.name] = field.name;
                }
            }

            return keyvalues;
        }

        /// <summary>
        /// Get a specific object
        /// </summary>
        /// <param name="objectName">name of the object in the Salesforce environment</param>
        /// <param name="fieldIdAndValue">Id and value of the object to fetch</param>
        public Dictionary<string, string> GetObject(string objectName, Dictionary<string, object> fieldIdAndValue)
        {
            Dictionary<string, string> columnNameAndValues = new Dictionary<string, string>();
            // Only the first dictionary entry is used; an empty dictionary makes FirstOrDefault
            // return a default pair whose null Value throws here.
            string id = fieldIdAndValue.FirstOrDefault().Value.ToString();
            string fieldname = fieldIdAndValue.FirstOrDefault().Key;

            const string queryString = "SELECT {0} FROM {1} WHERE {2}";

            // The value is escaped for backslashes and single quotes because it is placed inside a
            // quoted SOQL literal; the field name is inserted as given.
            string where = string.Format("{0} = '{1}'", fieldname, EscapeSoqlValue(id));
            // Selects every field of the object, e.g. "Id, Name, Email", joined with ", ", which
            // is why names are trimmed after splitting below.
            string fields = GetSalesforceFields(objectName);
            string queryStr = string.Format(queryString, fields, objectName, where);
            
            // query leaves out deleted and archived records, so a match is a live record.
            QueryResult queryResults = Salesforcewebservice.query(queryStr);

            // No records gives an empty dictionary, not null.
            var count = queryResults.records != null && queryResults.records.Length > 0 ? queryResults.records.Length : 0;

            if (count > 0)
            {
                // Only the first matching record is read; further matches are ignored.
                var result = queryResults.records[0].Any.ToList();
                var resultfields = fields.Split(',');

                foreach (var fieldlistitem in resultfields)
                {
                    var currentObject = string.Empty;
                    // Elements are matched to field names case-insensitively; a field missing from
                    // the response maps to an empty string.
                    var currentXMLelement = result.Find(x => { return x.LocalName.ToLower().Trim() == fieldlistitem.ToLower().Trim(); });
                    if (currentXMLelement != null)
                    {
                        currentObject = currentXMLelement.InnerText;
                    }

                    columnNameAndValues.Add(fieldlistitem.Trim(), currentObject);
                }
                
            }

            return columnNameAndValues;
        }


       

        /// <summary>
        /// Sets the value of fields belonging to an object in Salesforce
        /// </summary>
        /// <param name="objectType">The name of the object to be stored</param>
        /// <param name="fieldValuepairs">a list of fields and their values</param>
        /// <returns>Id of the created object</returns>
        public string SaveObject(string objectType, Dictionary<string, string> fieldValuepairs)
        {
           
            // Returns an empty string on any failure; callers cannot tell failure from the log
            // alone.
            string saveResultId = string.Empty;
            
            try
            {
                sObject[] sObjectList = new sObject[1];
                sObjectList[0] = new sObject();
                XmlDocument xmlDoc = new XmlDocument();
                var elementlist = new List<XmlElement>();

                foreach (var fwv in fieldValuepairs)
                {
                    // Keys must be valid XML element names or CreateElement throws, which is
                    // caught and logged.
                    var element = xmlDoc.CreateElement(fwv.Key);
                    element.InnerText = fwv.Value.ToString();
                    elementlist.Add(element);
                };

                sObjectList[0].Any = elementlist.ToArray();

                // An empty or null type defaults to a lead.
                if (string.IsNullOrEmpty(objectType)) objectType = "Lead";
                sObjectList[0].type = objectType;

                var sobjs = new List<sObject>();

                sobjs.Add(sObjectList[0]);
                // Exactly one record is sent, so only the first result is checked.
                var saveResults = Salesforcewebservice.create(sobjs.ToArray());
                if (!saveResults[0].success)
                {
                    Log.ErrorFormat("Error saving Salesforce Lead or Contact");
                }
                else saveResultId = saveResults[0].id;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error saving Salesforce Lead or Contact:" + ex.Message);
            }

            return saveResultId;
        }

        #region help functions

        private string GetSalesforceFields(string objectName)
        {
            var objectsTocheck = new List<string>();
            if (!string.IsNullOrEmpty(objectName))
            {
                objectsTocheck.Add(objectName);

                var fields = GetObjectDefinitions(objectsTocheck.ToArray()).Select(p => { return p.Key; }).ToArray();

                return string.Join(", ", fields);
            }
            else
            {
                // With no object name, fields of every object type are requested, each name once.
                var fields = GetObjectDefinitions(GetDefinitonNames()).Select(p => { return p.Key; }).ToArray();

                return string.Join(", ", fields);
            }
        }

        private static string EscapeSoqlValue(string value)
        {
            // Null passes through unchanged.
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #endregion

        private static object LockObject = new object();
    }
}
