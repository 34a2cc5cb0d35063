// Stand-in for the CMS host (not available here): service registration, the dynamic data store,
// localization, logging, user controls, plug-in attributes and XForms, as far as the add-ons use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using EPiServer.Data;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope
    {
        Transient,
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute()
        {
        }

        public ServiceConfigurationAttribute(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; set; }

        public ServiceInstanceScope Lifecycle { get; set; }
    }

    /// <summary>Finds the [ServiceConfiguration] classes of assemblies, as the host's start-up scan does.</summary>
    public static class ServiceConfigurationScanner
    {
        public static IEnumerable<ServiceDescriptor> Scan(params Assembly[] assemblies)
        {
            return from type in assemblies.SelectMany(a => a.GetTypes())
                   where !type.IsAbstract
                   from attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>()
                   select new ServiceDescriptor(attribute.ServiceType ?? type, type,
                       attribute.Lifecycle == ServiceInstanceScope.Singleton ? ServiceLifetime.Singleton : ServiceLifetime.Transient);
        }

        public static StructureMap.IContainer Register(StructureMap.IContainer container, params Assembly[] assemblies)
        {
            container.Configure(c =>
            {
                foreach (var d in Scan(assemblies))
                {
                    var use = c.For(d.ServiceType).Use(d.ImplementationType);
                    if (d.Lifetime == ServiceLifetime.Singleton) use.Singleton();
                }
            });
            return container;
        }
    }

    /// <summary>The host's container on Microsoft.Extensions.DependencyInjection, also set as ServiceLocator.Current.</summary>
    public static class ServiceContainer
    {
        public static IServiceCollection Register(IServiceCollection services, params Assembly[] assemblies)
        {
            foreach (var descriptor in ServiceConfigurationScanner.Scan(assemblies.Concat(new[] { typeof(ServiceContainer).Assembly }).ToArray()))
                services.Add(descriptor);
            return services.AddSingleton(Framework.Localization.LocalizationService.Current);
        }

        public static IServiceProvider Build(params Assembly[] assemblies)
        {
            var provider = Register(new ServiceCollection(), assemblies).BuildServiceProvider();
            ServiceLocator.SetLocator(provider);
            return provider;
        }
    }

    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(StructureMap.IContainer container)
        {
            Container = container;
        }

        public StructureMap.IContainer Container { get; private set; }
    }

    public static class ServiceConfigurationContextExtensions
    {
        public static StructureMap.IContainer StructureMap(this ServiceConfigurationContext context)
        {
            return context.Container;
        }
    }

    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; private set; }

        public static void SetLocator(IServiceProvider provider)
        {
            Current = provider;
        }
    }
}

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; set; }

        public static Identity NewIdentity()
        {
            return new Identity { ExternalId = Guid.NewGuid() };
        }
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyCreateStore { get; set; }

        public bool AutomaticallyRemapStore { get; set; }
    }

    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<Type, DynamicDataStore> _stores = new Dictionary<Type, DynamicDataStore>();

        public static DynamicDataStoreFactory Instance { get; } = new DynamicDataStoreFactory();

        public DynamicDataStore GetStore(Type type)
        {
            lock (_stores)
            {
                DynamicDataStore store;
                if (!_stores.TryGetValue(type, out store)) _stores[type] = store = new DynamicDataStore();
                return store;
            }
        }
    }

    /// <summary>Keeps items in memory as JSON, so each load hands out fresh copies as a database would.</summary>
    public class DynamicDataStore
    {
        private readonly Dictionary<Guid, string> _items = new Dictionary<Guid, string>();

        public Identity Save(object item)
        {
            var data = item as IDynamicData;
            var id = data != null && data.Id != null ? data.Id : Identity.NewIdentity();
            if (data != null) data.Id = id;
            lock (_items) _items[id.ExternalId] = JsonConvert.SerializeObject(item);
            return id;
        }

        public IEnumerable<T> LoadAll<T>()
        {
            lock (_items) return _items.Values.Select(JsonConvert.DeserializeObject<T>).ToList();
        }

        public void Delete(Identity id)
        {
            lock (_items) _items.Remove(id.ExternalId);
        }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>Texts from the parts' language files (lang/*.xml beside the program); keys are case-insensitive.</summary>
    public class LocalizationService
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static LocalizationService _current;

        public static LocalizationService Current
        {
            get { return _current ?? (_current = new LocalizationService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "lang"))); }
            set { _current = value; }
        }

        public LocalizationService(params string[] folders)
        {
            foreach (var file in folders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.xml")))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                // Every language element of every file goes into one table that does not record
                // the element's culture. Where files or languages share a key, the text read last
                // wins. The host's localization service instead picks the text for the current UI
                // culture.
                foreach (XmlElement language in doc.SelectNodes("/languages/language"))
                    Add("", language);
            }
        }

        private void Add(string path, XmlElement element)
        {
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                if (child.HasChildNodes && child.ChildNodes.OfType<XmlElement>().Any()) Add(path + "/" + child.Name, child);
                else _texts[path + "/" + child.Name] = child.InnerText;
            }
        }

        public virtual string GetString(string resourceKey)
        {
            return GetString(resourceKey, "[Missing text '" + resourceKey + "']");
        }

        public virtual string GetString(string resourceKey, string fallback)
        {
            string text;
            return _texts.TryGetValue(resourceKey, out text) ? text : fallback;
        }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type)
        {
            return new ConsoleLogger(type.Name);
        }

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                _name = name;
            }

            public void Error(string message, Exception exception)
            {
                // Only the logger's type name and the message reach standard error, and the
                // exception argument is dropped. The host's logger records the exception along
                // with the message.
                Console.Error.WriteLine("ERROR " + _name + ": " + message);
            }
        }
    }
}

namespace EPiServer
{
    public class UserControlBase : System.Web.UI.UserControl
    {
        public string Translate(string key)
        {
            return Framework.Localization.LocalizationService.Current.GetString(key);
        }
    }
}

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        AdminConfigMenu
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public PlugInArea Area { get; set; }

        public string DisplayName { get; set; }

        public string UrlFromModuleFolder { get; set; }

        public string LanguagePath { get; set; }
    }
}

namespace EPiServer.XForms
{
    public class XFormFolder
    {
        public string Name { get; set; }
    }

    /// <summary>A form; MarketingAutomationData is what the editor mapped it to ("ProviderName/target"), if anything.</summary>
    public class XForm
    {
        private static readonly List<XForm> Forms = new List<XForm>();

        public Guid Id { get; set; }

        public XFormFolder Folder { get; set; }

        public string MarketingAutomationData { get; set; }

        public static IList<XForm> GetForms()
        {
            lock (Forms) return Forms.ToList();
        }

        public static XForm Create(string folderName, string marketingAutomationData)
        {
            var form = new XForm { Id = Guid.NewGuid(), Folder = new XFormFolder { Name = folderName }, MarketingAutomationData = marketingAutomationData };
            lock (Forms) Forms.Add(form);
            return form;
        }
    }

    public class XFormData
    {
        public Guid FormId { get; set; }

        /// <summary>The posted form as XML: its fields under an instance element.</summary>
        public object Data { get; set; }
    }
}

namespace EPiServer.XForms.Util
{
    public class XFormDataEventArgs : EventArgs
    {
        public XFormDataEventArgs(XFormData formData)
        {
            FormData = formData;
        }

        public XFormData FormData { get; private set; }
    }
}
