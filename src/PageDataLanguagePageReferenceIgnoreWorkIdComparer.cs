/*
 * Counts two page objects as the same page when they have the same page reference, work id aside,
 * and the same language branch, so versions of one language version are one page.
 */
using System.Collections.Generic;
using EPiServer.Core;

namespace Jalrelix.EPiServer.Cms
{
    public class PageDataLanguagePageReferenceIgnoreWorkIdComparer : IEqualityComparer<PageData>
    {
        public bool Equals(PageData x, PageData y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            return x.LanguageBranch == y.LanguageBranch && x.PageLink.CompareToIgnoreWorkID(y.PageLink);
        }

        public int GetHashCode(PageData page)
        {
            return page.PageLink.ToStringIgnoringWorkId().GetHashCode() ^ (page.LanguageBranch ?? string.Empty).GetHashCode();
        }
    }
}
