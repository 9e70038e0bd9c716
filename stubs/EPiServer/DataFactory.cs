/*
 * Stand-in for the CMS page store (EPiServer CMS 6 DataFactory): pages live in memory, one
 * object per page and language, under a root page (ID 1) and a waste basket (ID 2). Saving,
 * deleting and moving change the store and raise the page events the CMS raises, with the
 * edited language as the content language while the handlers run, as in the CMS's edit mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.BaseLibrary;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.DataAccess;

namespace EPiServer
{
    public class DataFactory
    {
        private static readonly DataFactory instance = new DataFactory();

        // Language versions per page ID; the first one saved is the master language.
        private readonly Dictionary<int, List<PageData>> pages = new Dictionary<int, List<PageData>>();
        private int lastId;

        private DataFactory()
        {
            ProviderMap = new ProviderMap(this);
            Save(new PageData { PageName = "Root", LanguageBranch = "" }, SaveAction.Save);
            Save(new PageData { PageName = "Recycle Bin", LanguageBranch = "", ParentLink = PageReference.RootPage }, SaveAction.Save);
        }

        public static DataFactory Instance { get { return instance; } }

        public ProviderMap ProviderMap { get; private set; }

        public event EventHandler<PageEventArgs> CreatedPage;
        public event EventHandler<PageEventArgs> SavedPage;
        public event EventHandler<PageEventArgs> CheckedInPage;
        public event EventHandler<PageEventArgs> PublishedPage;
        public event EventHandler<PageEventArgs> DeletingPage;
        public event EventHandler<PageEventArgs> DeletingPageLanguage;
        public event EventHandler<PageEventArgs> MovedPage;

        public PageData GetPage(PageReference pageLink)
        {
            return GetPage(pageLink, LanguageSelector.AutoDetect());
        }

        /// <summary>Null when the page has no version in the selected language.</summary>
        public PageData GetPage(PageReference pageLink, ILanguageSelector selector)
        {
            var page = Find(pageLink, selector);
            if (page == null && Find(pageLink, null) == null)
            {
                throw new KeyNotFoundException(string.Format("Page {0} [{1}] not found", pageLink, selector.LanguageBranch));
            }
            return page;
        }

        /// <summary>The pages that exist in the selected language; the others are left out.</summary>
        public PageDataCollection GetPages(IList<PageReference> pageLinks, ILanguageSelector selector)
        {
            return new PageDataCollection(pageLinks.Select(x => Find(x, selector)).Where(x => x != null));
        }

        public IList<PageReference> GetDescendents(PageReference pageLink)
        {
            lock (pages)
            {
                var result = new List<PageReference>();
                for (var i = -1; i < result.Count; i++)
                {
                    var parentId = i < 0 ? pageLink.ID : result[i].ID;
                    result.AddRange(pages.Values.Where(x => x[0].ParentLink != null && x[0].ParentLink.ID == parentId).Select(x => x[0].PageLink));
                }
                return result;
            }
        }

        public PageDataCollection GetLanguageBranches(PageReference pageLink)
        {
            lock (pages)
            {
                List<PageData> versions;
                return new PageDataCollection(pages.TryGetValue(pageLink.ID, out versions) ? versions : new List<PageData>());
            }
        }

        public PageProviderBase GetPageProvider(PageReference pageLink)
        {
            return new PageProviderBase(string.IsNullOrEmpty(pageLink.RemoteSite) ? "default" : pageLink.RemoteSite);
        }

        /// <summary>The site whose start page is the page or one of its ancestors, else the current site.</summary>
        public Settings GetSettingsFromPage(PageReference pageLink)
        {
            for (var page = Find(pageLink, null); page != null; page = page.ParentLink == null ? null : Find(page.ParentLink, null))
            {
                var site = Settings.All.Values.FirstOrDefault(x => x.PageStartId == page.PageLink.ID);
                if (site != null)
                {
                    return site;
                }
            }
            return Settings.Instance;
        }

        /// <summary>
        /// Stores a copy of the page: a new page gets the next ID and a GUID, a new language version
        /// takes the master's GUID and parent.
        /// </summary>
        public PageReference Save(PageData page, SaveAction action)
        {
            bool created;
            lock (pages)
            {
                if (page.PageLink.ID == 0)
                {
                    page.PageLink = new PageReference(++lastId);
                    page.PageGuid = page.PageGuid == Guid.Empty ? Guid.NewGuid() : page.PageGuid;
                }
                var stored = page.CreateWritableClone();
                stored.IsReadOnly = true;
                stored.LinkURL = stored.LinkURL ?? "/Templates/Page.aspx?id=" + stored.PageLink.ID + "&epslanguage=" + stored.LanguageBranch;
                List<PageData> versions;
                if (!pages.TryGetValue(stored.PageLink.ID, out versions))
                {
                    pages[stored.PageLink.ID] = versions = new List<PageData>();
                }
                else
                {
                    stored.PageGuid = versions[0].PageGuid;
                    stored.ParentLink = versions[0].ParentLink;
                }
                var index = versions.FindIndex(x => x.LanguageBranch == stored.LanguageBranch);
                created = index < 0;
                if (created) versions.Add(stored); else versions[index] = stored;
            }

            var args = new PageEventArgs(page.PageLink);
            InLanguage(page.LanguageBranch, () =>
            {
                if (created) Raise(CreatedPage, args);
                Raise(SavedPage, args);
                if ((action & SaveAction.CheckIn) != 0) Raise(CheckedInPage, args);
                if ((action & SaveAction.Publish) != 0) Raise(PublishedPage, args);
            });
            return page.PageLink;
        }

        /// <summary>Deletes the page and everything below it, deepest first, raising DeletingPage for each.</summary>
        public void Delete(PageReference pageLink, bool forceDelete)
        {
            var all = new List<PageReference> { pageLink };
            all.AddRange(GetDescendents(pageLink));
            all.Reverse();
            foreach (var link in all)
            {
                Raise(DeletingPage, new PageEventArgs(link));
                lock (pages)
                {
                    pages.Remove(link.ID);
                }
            }
        }

        public void DeleteLanguageBranch(PageReference pageLink, string languageBranch)
        {
            InLanguage(languageBranch, () => Raise(DeletingPageLanguage, new PageLanguageEventArgs(pageLink, languageBranch)));
            lock (pages)
            {
                pages[pageLink.ID].RemoveAll(x => x.LanguageBranch == languageBranch);
            }
        }

        /// <summary>Moves the page under destination; a move to the waste basket deletes it to the bin.</summary>
        public void Move(PageReference pageLink, PageReference destination)
        {
            lock (pages)
            {
                foreach (var version in pages[pageLink.ID])
                {
                    version.ParentLink = destination;
                }
            }
            Raise(MovedPage, new PageEventArgs(pageLink) { TargetLink = destination });
        }

        internal bool HasChildFromOtherProvider(PageReference pageLink)
        {
            lock (pages)
            {
                return pages.Values.Any(x => x[0].ParentLink != null && x[0].ParentLink.ID == pageLink.ID && x[0].PageLink.RemoteSite != pageLink.RemoteSite);
            }
        }

        private PageData Find(PageReference pageLink, ILanguageSelector selector)
        {
            lock (pages)
            {
                List<PageData> versions;
                if (pageLink == null || !pages.TryGetValue(pageLink.ID, out versions) || versions.Count == 0)
                {
                    return null;
                }
                var language = selector == null ? null : selector.LanguageBranch;
                var fallback = selector == null || (selector is LanguageSelector && ((LanguageSelector)selector).FallbackToMaster);
                return versions.FirstOrDefault(x => x.LanguageBranch == language) ?? (fallback ? versions[0] : null);
            }
        }

        private static void InLanguage(string languageBranch, Action action)
        {
            var previous = Context.Current["EPiServer:ContentLanguage"];
            Context.Current["EPiServer:ContentLanguage"] = string.IsNullOrEmpty(languageBranch) ? previous : new CultureInfo(languageBranch);
            try
            {
                action();
            }
            finally
            {
                Context.Current["EPiServer:ContentLanguage"] = previous;
            }
        }

        private void Raise(EventHandler<PageEventArgs> handler, PageEventArgs args)
        {
            if (handler != null) handler(this, args);
        }
    }

    public class ProviderMap
    {
        private readonly DataFactory dataFactory;

        internal ProviderMap(DataFactory dataFactory) { this.dataFactory = dataFactory; }

        /// <summary>A page is an entry point when pages of another provider hang below it.</summary>
        public bool IsEntryPoint(PageReference pageLink)
        {
            return dataFactory.HasChildFromOtherProvider(pageLink);
        }
    }
}
