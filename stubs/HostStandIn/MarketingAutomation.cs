// Stand-in for the host's marketing-automation framework (not available here): the provider model,
// its services and data types, and the helpers the provider calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Security;
using EPiServer.Data.Dynamic;
using EPiServer.MarketingAutomationIntegration.Domain;
using EPiServer.ServiceLocation;
using EPiServer.XForms;
using EPiServer.XForms.Util;

namespace EPiServer.MarketingAutomationIntegration.Core
{
    public interface IProviderSettings
    {
    }

    public interface IProvider
    {
        string Name { get; }

        IProviderSettings Settings { get; }

        bool IsReady();

        void Init(ServiceConfigurationContext serviceConfigurationContext);

        string GetDashboardUrl();

        IProviderSettings SaveSettings(IProviderSettings settings);

        void ProcessXFormData(object sender, XFormDataEventArgs e);

        object SaveObject(Dictionary<string, string> profileAttributes, string objectType, int listId = 0, string formName = "");

        void UpsertTrackingCookie(string cookieValue, string objectType = "");
    }

    public abstract class ProviderBase : IProvider
    {
        public abstract string Name { get; }

        public abstract IProviderSettings Settings { get; }

        public abstract bool IsReady();

        public abstract void Init(ServiceConfigurationContext serviceConfigurationContext);

        public abstract string GetDashboardUrl();

        public abstract void ProcessXFormData(object sender, XFormDataEventArgs e);

        public abstract string GetWebTrackingCode();

        public abstract object SaveObject(Dictionary<string, string> profileAttributes, string objectType, int listId = 0, string formName = "");

        public abstract void UpsertTrackingCookie(string cookieValue, string objectType = "");

        /// <summary>Stores the settings in the dynamic data store and returns them.</summary>
        public virtual IProviderSettings SaveSettings(IProviderSettings settings)
        {
            DynamicDataStoreFactory.Instance.GetStore(settings.GetType()).Save(settings);
            return settings;
        }

        /// <summary>What the editor mapped the posted form to ("ProviderName/target"), or empty.</summary>
        protected string GetMarketingAutomationDataFromXForm(XFormData formData)
        {
            var form = XForm.GetForms().FirstOrDefault(f => f.Id == formData.FormId);
            return form == null ? string.Empty : form.MarketingAutomationData ?? string.Empty;
        }
    }

    public interface IProviderServices
    {
        Services.IAuthenticationService AuthenticationService { get; }
        Services.IListService ListService { get; }
        Services.IProfileService ProfileService { get; }
        Services.IProgramService ProgramService { get; }
        Services.IScoringService ScoringService { get; }
    }

    public interface IWorkingContext
    {
        IProvider ActiveProvider { get; set; }
    }

    public class WorkingContext : IWorkingContext
    {
        public static IWorkingContext Current { get; set; } = new WorkingContext();

        public IProvider ActiveProvider { get; set; }
    }
}

namespace EPiServer.MarketingAutomationIntegration.Domain
{
    public interface IDataList
    {
        int Id { get; set; }

        string Name { get; set; }
    }

    public class FeatureSupport
    {
        public bool IsSupportedInVisitorGroups { get; set; }

        public bool IsSupportedInDynamicContent { get; set; }
    }

    public class Profile
    {
        public long Id { get; set; }

        public string Email { get; set; }

        public Dictionary<string, object> Columns { get; set; }
    }
}

namespace EPiServer.MarketingAutomationIntegration.Services
{
    public interface IListService
    {
        IEnumerable<IDataList> GetContactLists();
        IEnumerable<IDataList> GetDatabaseLists();
        IEnumerable<KeyValuePair<string, string>> GetListColumnRecords(int listId);
        IEnumerable<string> GetListColumns(int listId);
        IEnumerable<IDataList> GetDatabases();
        IEnumerable<string> GetFilteredListColumns(int listId);
        IEnumerable<IDataList> GetLists();
    }

    public interface IProfileService
    {
        Profile GetCurrentProfile();
        Profile GetCurrentProfile(int sourceId);
        Profile GetCurrentProfileFromSource(int sourceId);
    }

    public interface IProgramService
    {
    }

    public interface IScoringService
    {
    }

    public interface IAuthenticationService
    {
    }
}

namespace EPiServer.MarketingAutomationIntegration.Helpers
{
    /// <summary>Protects stored values with the machine key (MachineKey.Protect), the purpose being the provider name.</summary>
    public static class SecurityHelper
    {
        private const string Marker = "protected:";

        public static string Protect(string purpose, string value)
        {
            return Marker + Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(value ?? string.Empty), purpose));
        }

        public static string Unprotect(string purpose, string value)
        {
            return Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(value.Substring(Marker.Length)), purpose));
        }

        public static bool IsEncrypted(string value)
        {
            return value != null && value.StartsWith(Marker, StringComparison.Ordinal);
        }
    }

    public static class StringHelper
    {
        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email ?? string.Empty, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public static class ModuleHelper
    {
        /// <summary>The host's admin page that shows the provider's settings control.</summary>
        public static string GetConnectorSettingsUrlString()
        {
            return "/MarketingAutomationIntegration/Admin/Settings.aspx";
        }
    }
}
