/*
 * Fills the admin detail view for an indexed page from its raw search hit. The page name becomes
 * the headline and the page type name the display type, and name, type and index timestamp are
 * listed as extra details. Each lookup key is derived from a PageData member through the search
 * client's field name convention, so it matches the names that convention produces.
 */
using System;
using System.Linq.Expressions;
using System.Web.Mvc;
using EPiServer.Web.Hosting;
using Jalrelix.Api;
using Jalrelix.EPiServer.UI;
using Jalrelix.Helpers;
using System.Web.UI;
using Jalrelix.Api.Querying;
using Jalrelix;
using EPiServer.Core;
using Newtonsoft.Json.Linq;

namespace Jalrelix.EPiServer.Cms.UI
{
    public class PageDataDocumentInterpreter : IDocumentInterpreter
    {
        public void ExtendDocumentInformation(IndexDocument indexDocument)
        {
            var pageNameFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<PageData, string>>)(x => x.PageName));
            var pageTypeNameFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<PageData, string>>)(x => x.PageTypeName));
            var indexFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<PageData, DateTime>>)(x => x.GetTimestamp()));


            JToken pageName, pageTypeName, index;
            // All three fields must be present. If any one is missing, the document is left
            // untouched, and no Page ID line is added either.
            if (indexDocument.Hit.Document.TryGetValue(pageNameFieldName, out pageName) && indexDocument.Hit.Document.TryGetValue(pageTypeNameFieldName, out pageTypeName) && indexDocument.Hit.Document.TryGetValue(indexFieldName, out index))
            {
                indexDocument.Headline = pageName.ToString();
                indexDocument.DisplayType = pageTypeName.ToString();

                indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Page name", pageName.ToString()));
                indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Page type name", pageTypeName.ToString()));
                indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Indexed", index.ToString()));

                //Add page id
                JToken PageLink;
                var PageLinkFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<PageData, PageReference>>)(x => x.PageLink));
                if(indexDocument.Hit.Document.TryGetValue(PageLinkFieldName, out PageLink))
                {
                    // PageLink is read as a nested object, so the ID is looked up inside it under
                    // the PageReference ID field name. A PageLink that is not a JObject, or that
                    // lacks that key, simply adds no Page ID line.
                    if (PageLink is JObject)
                    {
                        JObject PageLinkJ = (JObject)PageLink;
                        JToken ID;
                        var IDFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<PageReference, int>>)(x => x.ID));

                        if (PageLinkJ.TryGetValue(IDFieldName, out ID))
                            indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Page ID", ID.ToString()));
                    }
                }
                
                
            }
            
        }
    }
}
