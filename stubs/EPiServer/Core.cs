/*
 * Stand-in for the CMS (EPiServer CMS 6) core page types: page references, pages, their
 * collections, language selection and the page event arguments. Plain in-memory objects; the
 * CMS itself is not part of this project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.BaseLibrary;
using EPiServer.DataAbstraction;
using EPiServer.Security;

namespace EPiServer.Core
{
    public class PageReference
    {
        public PageReference(int id) : this(id, 0, null) { }
        public PageReference(int id, string remoteSite) : this(id, 0, remoteSite) { }
        public PageReference(int id, int workId, string remoteSite)
        {
            ID = id;
            WorkID = workId;
            RemoteSite = remoteSite;
        }

        public int ID { get; private set; }
        public int WorkID { get; private set; }
        public string RemoteSite { get; private set; }
        public bool IsReadOnly { get { return true; } }

        public static PageReference EmptyReference { get { return new PageReference(0); } }
        /// <summary>
        /// Fixed at IDs 1 and 2 in this stub, where the CMS takes the root and waste basket page
        /// IDs from the site settings.
        /// </summary>
        public static PageReference RootPage { get { return new PageReference(1); } }
        public static PageReference WasteBasket { get { return new PageReference(2); } }
        public static PageReference StartPage { get { return new PageReference(Configuration.Settings.Instance.PageStartId); } }

        /// <summary>Reads the form ToString writes: "42", "42_7" or "42_7_remote".</summary>
        public static PageReference Parse(string text)
        {
            var parts = text.Split('_');
            return new PageReference(int.Parse(parts[0], CultureInfo.InvariantCulture),
                parts.Length > 1 && parts[1].Length > 0 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0,
                parts.Length > 2 ? parts[2] : null);
        }

        public bool CompareToIgnoreWorkID(PageReference other)
        {
            return other != null && other.ID == ID && (other.RemoteSite ?? "") == (RemoteSite ?? "");
        }

        public override bool Equals(object obj)
        {
            var other = obj as PageReference;
            return CompareToIgnoreWorkID(other) && other.WorkID == WorkID;
        }

        public override int GetHashCode() { return ID; }

        public override string ToString()
        {
            var text = ID.ToString(CultureInfo.InvariantCulture);
            if (WorkID != 0 || !string.IsNullOrEmpty(RemoteSite)) text += "_" + (WorkID != 0 ? WorkID.ToString(CultureInfo.InvariantCulture) : "");
            if (!string.IsNullOrEmpty(RemoteSite)) text += "_" + RemoteSite;
            return text;
        }
    }

    public class PageReferenceCollection : List<PageReference> { }

    public class CategoryList : List<int> { }

    public class PropertyData
    {
        public PropertyData(object value) { Value = value; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>();

        /// <summary>Null for a property the page doesn't have.</summary>
        public PropertyData this[string name]
        {
            get { PropertyData value; return properties.TryGetValue(name, out value) ? value : null; }
            set { properties[name] = value; }
        }
    }

    public class PageData
    {
        public PageData()
        {
            PageLink = PageReference.EmptyReference;
            Category = new CategoryList();
            ACL = new AccessControlList();
            Property = new PropertyDataCollection();
        }

        public PageReference PageLink { get; set; }
        public PageReference ParentLink { get; set; }
        public Guid PageGuid { get; set; }
        public string PageName { get; set; }
        public int PageTypeID { get; set; }
        public string PageTypeName { get { var type = PageType.Load(PageTypeID); return type == null ? null : type.Name; } }
        public string LanguageBranch { get; set; }
        public string LinkURL { get; set; }
        public CategoryList Category { get; set; }
        public AccessControlList ACL { get; set; }
        public PropertyDataCollection Property { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }

        public PageData CreateWritableClone()
        {
            // MemberwiseClone leaves Category, ACL and Property shared with the original page, so
            // a change to the clone's lists or properties also shows on the original. The CMS's
            // writable clone copies them.
            var clone = (PageData)MemberwiseClone();
            clone.IsReadOnly = false;
            return clone;
        }
    }

    public class PageDataCollection : List<PageData>
    {
        public PageDataCollection() { }
        public PageDataCollection(IEnumerable<PageData> pages) : base(pages) { }

        public void Add(IEnumerable<PageData> pages) { AddRange(pages); }
    }

    public interface ILanguageSelector
    {
        string LanguageBranch { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        public LanguageSelector(string languageBranch) { LanguageBranch = languageBranch; }

        public string LanguageBranch { get; private set; }

        /// <summary>A page missing in LanguageBranch is given in its master language instead.</summary>
        public bool FallbackToMaster { get; private set; }

        /// <summary>The content language of the context, else the first enabled language.</summary>
        public static LanguageSelector AutoDetect()
        {
            var culture = Context.Current["EPiServer:ContentLanguage"] as CultureInfo;
            var language = culture != null ? culture.Name : DataAbstraction.LanguageBranch.ListEnabled().Select(x => x.LanguageID).FirstOrDefault();
            return new LanguageSelector(language) { FallbackToMaster = true };
        }
    }

    public class PageEventArgs : EventArgs
    {
        public PageEventArgs(PageReference pageLink) { PageLink = pageLink; }
        public PageReference PageLink { get; private set; }
        public PageReference TargetLink { get; set; }
    }

    public class PageLanguageEventArgs : PageEventArgs
    {
        public PageLanguageEventArgs(PageReference pageLink, string languageBranch) : base(pageLink) { LanguageBranch = languageBranch; }
        public string LanguageBranch { get; private set; }
    }

    public class PageProviderBase
    {
        public PageProviderBase(string providerKey) { ProviderKey = providerKey; }
        public string ProviderKey { get; private set; }
    }
}
