/*
 * Fills the admin detail view for an indexed file from its raw search hit. The virtual path
 * becomes the headline, and it is listed with the index timestamp as extra details. Lookup keys
 * come from the search client's field name convention applied to UnifiedFile members, so they
 * follow whatever names that convention produces.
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
using Newtonsoft.Json.Linq;
using System.Web.Hosting;

namespace Jalrelix.EPiServer.Cms.UI
{
    public class UnifiedFileDocumentInterpreter : IDocumentInterpreter
    {
        public void ExtendDocumentInformation(IndexDocument indexDocument)
        {
            var virtualPathFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<UnifiedFile, string>>)(x => x.VirtualPath));
            var indexFieldName = EPiSearchClient.Instance.Conventions.FieldNameConvention.GetFieldName((Expression<Func<UnifiedFile, DateTime>>)(x => x.GetTimestamp()));
            
            JToken virtualPath, index;
            // Both fields must exist. If either is missing, the document keeps whatever headline
            // and details it already had.
            if (indexDocument.Hit.Document.TryGetValue(virtualPathFieldName, out virtualPath) && indexDocument.Hit.Document.TryGetValue(indexFieldName, out index))
            {                
                indexDocument.Headline = string.Format("{0}", virtualPath);
                indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Virtual Path", virtualPath.ToString()));
                indexDocument.ExtendedInformation.Add(new IndexDocument.AdditionalInfo("Indexed", index.ToString()));
            }
        }
    }
}
