//------------------------------------------------------------------------------
// SOAP proxy of the partner API, in the form a web reference generates it; only the operations and
// members that SalesforceService uses. Document/literal, namespace urn:partner.soap.sforce.com.
//------------------------------------------------------------------------------
namespace EPiServer.MarketingAutomation.SalesforceService.Salesforce {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SoapBinding", Namespace="urn:partner.soap.sforce.com")]
    public partial class SforceService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// Holds the header that the SoapHeader attributes name as SessionHeaderValue; each call
        /// marked with that attribute writes it into the SOAP envelope, so it must carry the
        /// session id from login before describe, query, create or update are called.
        /// </summary>
        private SessionHeader sessionHeaderValueField;
        
        /// <summary>
        /// Starts at the endpoint from application settings, which serves the login call; after
        /// logging in, a caller repoints Url to the returned serverUrl, as SalesforceService.Login
        /// does.
        /// </summary>
        public SforceService() {
            this.Url = global::EPiServer.MarketingAutomation.SalesforceService.Properties.Settings.Default.EPiServer_MarketingAutomation_SalesforceService_Salesforce_SforceService;
        }
        
        /// <summary>
        /// Plain get and set on the field; assigning a new header replaces the session for all
        /// later calls on this instance.
        /// </summary>
        public SessionHeader SessionHeaderValue {
            get {
                return this.sessionHeaderValueField;
            }
            set {
                this.sessionHeaderValueField = value;
            }
        }
        
        /// <summary>
        /// Carries no SoapHeader attribute, so no session header is sent; this is the call that
        /// yields the session id and server URL.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public LoginResult login(string username, string password) {
            // With the wrapped style, the two values become username and password child elements
            // of a login element, in this order; SalesforceService passes the password with the
            // token appended.
            object[] results = this.Invoke("login", new object[] {
                        username,
                        password});
            // Invoke returns the response parts as an array; the single part, the result element,
            // is at index 0.
            return ((LoginResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void logout() {
            // Sends only the session header; the empty array means the logout element has no
            // children.
            this.Invoke("logout", new object[0]);
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public DescribeGlobalResult describeGlobal() {
            object[] results = this.Invoke("describeGlobal", new object[0]);
            return ((DescribeGlobalResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public DescribeSObjectResult[] describeSObjects([System.Xml.Serialization.XmlElementAttribute("sObjectType")] string[] sObjectType) {
            // Because of the XmlElement attribute on the parameter, each name is written as its
            // own sObjectType element, e.g. two names give two sibling sObjectType elements rather
            // than one wrapping array element.
            object[] results = this.Invoke("describeSObjects", new object[] {
                        sObjectType});
            return ((DescribeSObjectResult[])(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public QueryResult query(string queryString) {
            // The query text is sent as one string element; escaping quotes and backslashes inside
            // literal values is left to the caller, as GetObject does.
            object[] results = this.Invoke("query", new object[] {
                        queryString});
            return ((QueryResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public SaveResult[] create([System.Xml.Serialization.XmlElementAttribute("sObjects")] sObject[] sObjects) {
            // Each record is written as a repeated sObjects element; the response holds a
            // SaveResult array, which SalesforceService reads at index 0 after sending a single
            // record.
            object[] results = this.Invoke("create", new object[] {
                        sObjects});
            return ((SaveResult[])(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("SessionHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="urn:partner.soap.sforce.com", ResponseNamespace="urn:partner.soap.sforce.com", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("result")]
        public SaveResult[] update([System.Xml.Serialization.XmlElementAttribute("sObjects")] sObject[] sObjects) {
            // Same payload shape as create; each record is expected to carry its Id so the server
            // knows which record to change.
            object[] results = this.Invoke("update", new object[] {
                        sObjects});
            return ((SaveResult[])(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:partner.soap.sforce.com", IsNullable=false)]
    public partial class SessionHeader : System.Web.Services.Protocols.SoapHeader {
        
        /// <summary>
        /// The session id copied from LoginResult; it is the only content of the header.
        /// </summary>
        public string sessionId { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class LoginResult {
        
        /// <summary>
        /// SalesforceService throws when this is true, before it sets up the session header.
        /// </summary>
        public bool passwordExpired { get; set; }
        
        /// <summary>
        /// Endpoint for the calls made after login; it may differ from the settings Url used to log
        /// in.
        /// </summary>
        public string serverUrl { get; set; }
        
        public string sessionId { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class DescribeGlobalResult {
        
        /// <summary>
        /// Each entry is a repeated sobjects element; GetDefinitonNames takes only the name of
        /// each.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("sobjects")]
        public DescribeGlobalSObjectResult[] sobjects { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class DescribeGlobalSObjectResult {
        
        public string name { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class DescribeSObjectResult {
        
        /// <summary>
        /// IsNullable lets a nil fields element come back as a null entry in the array instead of
        /// being dropped.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("fields", IsNullable=true)]
        public Field[] fields { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class Field {
        
        public bool createable { get; set; }
        
        public string name { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class QueryResult {
        
        /// <summary>
        /// Null when the response has no records element; GetObject checks for null and for an
        /// empty array before reading.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("records", IsNullable=true)]
        public sObject[] records { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:sobject.partner.soap.sforce.com")]
    public partial class sObject {
        
        /// <summary>
        /// The object's API name, such as Lead; SaveObject falls back to Lead when given none.
        /// </summary>
        public string type { get; set; }
        
        /// <summary>
        /// With IsNullable, a null Id is written as an element marked xsi:nil rather than omitted.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Id { get; set; }
        
        /// <summary>
        /// Collects every child element not matched by type or Id, so each field of a record
        /// arrives or is sent as one element named after the field whose inner text is the value;
        /// this type sits in a different XML namespace from the others.
        /// </summary>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:partner.soap.sforce.com")]
    public partial class SaveResult {
        
        /// <summary>
        /// Id of the saved record; SaveObject returns it only when success is true.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string id { get; set; }
        
        public bool success { get; set; }
    }
}
