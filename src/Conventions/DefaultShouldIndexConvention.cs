/*
 * Default page rule: a page is indexed unless it is the waste basket or lies below it, which is
 * where a page deleted to the bin goes. Files of an indexed page are indexed too.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.Conventions
{
    public class DefaultShouldIndexConvention : IShouldIndexConvention
    {
        public bool? ShouldIndex(PageData page)
        {
            if (page.PageLink.CompareToIgnoreWorkID(PageReference.WasteBasket))
            {
                return false;
            }

            for (var link = page.ParentLink; !link.IsNullOrEmpty(); link = DataFactory.Instance.GetPage(link).ParentLink)
            {
                if (link.CompareToIgnoreWorkID(PageReference.WasteBasket))
                {
                    return false;
                }
            }

            return true;
        }

        public bool? ShouldIndexPageFile(PageData page, UnifiedFile file)
        {
            return true;
        }
    }
}
