/*
 * Stand-in for the rest of the CMS (EPiServer CMS 6) that the add-on calls: languages, page
 * types, categories, site settings, access rights, the request context, start-up modules and
 * scheduled jobs. Plain in-memory data that the program using it sets up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;

namespace EPiServer.DataAbstraction
{
    public class LanguageBranch
    {
        private static readonly List<LanguageBranch> all = new List<LanguageBranch>();

        public LanguageBranch(string languageId)
        {
            LanguageID = languageId;
            Culture = new CultureInfo(languageId);
            Enabled = true;
        }

        public string LanguageID { get; private set; }
        public CultureInfo Culture { get; private set; }
        public bool Enabled { get; set; }

        public void Save()
        {
            lock (all) { all.RemoveAll(x => x.LanguageID == LanguageID); all.Add(this); }
        }

        public static IList<LanguageBranch> ListEnabled()
        {
            lock (all) { return all.Where(x => x.Enabled).ToList(); }
        }
    }

    public class PageType
    {
        private static readonly Dictionary<int, PageType> all = new Dictionary<int, PageType>();

        public int ID { get; private set; }
        public string Name { get; set; }

        public void Save()
        {
            // In this stub a new page type gets the ID of the store's count plus one, so IDs
            // follow save order; in the CMS, saving a new page type stores it in the database,
            // which assigns the ID.
            lock (all) { ID = ID != 0 ? ID : all.Count + 1; all[ID] = this; }
        }

        /// <summary>Null for an ID no page type has.</summary>
        public static PageType Load(int id)
        {
            lock (all) { PageType type; return all.TryGetValue(id, out type) ? type : null; }
        }
    }

    public class Category
    {
        private static readonly Dictionary<int, Category> all = new Dictionary<int, Category>();

        public Category(string name) { Name = name; }

        public int ID { get; private set; }
        public string Name { get; private set; }

        public void Save()
        {
            // A new category is numbered like PageType, by count plus one in save order; in the
            // CMS the database assigns category IDs.
            lock (all) { ID = ID != 0 ? ID : all.Count + 1; all[ID] = this; }
        }

        /// <summary>Null for an ID no category has.</summary>
        public static Category Find(int id)
        {
            lock (all) { Category category; return all.TryGetValue(id, out category) ? category : null; }
        }
    }
}

namespace EPiServer.Configuration
{
    public class SiteElement
    {
        public string SiteId { get; set; }
    }

    public class Settings
    {
        private static Settings current;

        /// <summary>Every site's settings, keyed by site ID.</summary>
        public static readonly Dictionary<string, Settings> All = new Dictionary<string, Settings>();

        /// <summary>The site of the running request: the one set, else the first site.</summary>
        public static Settings Instance
        {
            get { return current ?? All.Values.FirstOrDefault(); }
            set { current = value; }
        }

        public int PageStartId { get; set; }
        public string SiteDisplayName { get; set; }
        public SiteElement Parent { get; set; }
    }
}

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32 }

    public enum SecurityEntityType { Role, User }

    public class AccessControlEntry
    {
        public AccessControlEntry(string name, AccessLevel access, SecurityEntityType entityType)
        {
            Name = name;
            Access = access;
            EntityType = entityType;
        }

        public string Name { get; private set; }
        public AccessLevel Access { get; private set; }
        public SecurityEntityType EntityType { get; private set; }
    }

    public class AccessControlList : Dictionary<string, AccessControlEntry>
    {
        public void Add(AccessControlEntry entry) { this[entry.Name] = entry; }
    }
}

namespace EPiServer.BaseLibrary
{
    /// <summary>Values of the running request, such as "EPiServer:ContentLanguage".</summary>
    public class Context
    {
        /// <summary>
        /// This stub holds one Context for the whole application domain, so a value set in one
        /// request is seen by all requests; the CMS keeps these values for each request.
        /// </summary>
        private static readonly Context current = new Context();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static Context Current { get { return current; } }

        public object this[string key]
        {
            get { lock (values) { object value; return values.TryGetValue(key, out value) ? value : null; } }
            set { lock (values) { values[key] = value; } }
        }
    }
}

namespace EPiServer.BaseLibrary.Scheduling
{
    public abstract class JobBase
    {
        public bool IsStoppable { get; protected set; }

        /// <summary>Progress messages, as the scheduler shows them while the job runs.</summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public abstract string Execute();

        public virtual void Stop() { }

        protected void OnStatusChanged(string statusMessage)
        {
            var handler = StatusChanged;
            if (handler != null) handler(this, new StatusChangedEventArgs(statusMessage));
        }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string message) { Message = message; }
        public string Message { get; private set; }
    }
}

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public int SortIndex { get; set; }
    }
}

namespace EPiServer.Framework
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
        void Preload(string[] parameters);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency) { Dependency = dependency; }
        public Type Dependency { get; private set; }
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>
    /// Starts the [InitializableModule] classes of the given assemblies, each after the modules it
    /// depends on, and stops them in the reverse order.
    /// </summary>
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> modules = new List<IInitializableModule>();

        public InitializationEngine(params Assembly[] assemblies)
        {
            var types = assemblies.SelectMany(x => x.GetTypes())
                .Where(x => x.IsDefined(typeof(InitializableModuleAttribute), false) && typeof(IInitializableModule).IsAssignableFrom(x)).ToList();
            var ordered = new List<Type>();
            Action<Type> visit = null;
            visit = type =>
            {
                if (ordered.Contains(type)) return;
                foreach (ModuleDependencyAttribute dependency in type.GetCustomAttributes(typeof(ModuleDependencyAttribute), false))
                {
                    if (types.Contains(dependency.Dependency)) visit(dependency.Dependency);
                }
                ordered.Add(type);
            };
            types.ForEach(visit);
            modules.AddRange(ordered.Select(x => (IInitializableModule)Activator.CreateInstance(x)));
        }

        public void Initialize()
        {
            modules.ForEach(x => x.Initialize(this));
        }

        public void Uninitialize()
        {
            Enumerable.Reverse(modules).ToList().ForEach(x => x.Uninitialize(this));
        }
    }
}

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; set; }
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        Data.Identity Id { get; set; }
    }
}

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction { Save = 1, CheckIn = 2, Publish = 4 }
}

namespace EPiServer.Web
{
    /// <summary>The CMS's own web start-up module, which the add-on's module runs after.</summary>
    public class InitializationModule { }

    public static class VirtualPathUtilityEx
    {
        public static string Combine(string basePath, string relativePath)
        {
            return basePath.TrimEnd('/') + "/" + relativePath.TrimStart('/');
        }
    }
}
