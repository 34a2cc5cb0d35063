namespace EPiServer.MarketingAutomation.Salesforce.Contracts.DataClasses
{
    /// <summary>
    /// The CRM objects the service reads and writes; each name is sent as the object's API name.
    /// </summary>
    public enum ObjectType
    {
        Account = 0,
        Campaign = 1,
        Contact = 2,
        Lead = 3,
        Case = 4
    }
}
