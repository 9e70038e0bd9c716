/*
 * Registers the serialization rules that control how CMS pages, page references, files and file
 * summaries are written to the search index. Page references are wrapped as IndexablePageReference
 * before they are serialized. Pages and files drop some members, add computed fields such as
 * timestamp, read roles and site id, and take their document id from GetIndexId. Each JSON
 * contract comes from the contract resolver on EPiSearchClient.Instance, not from the client
 * passed in, so that instance must be set up before any indexing runs.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using EPiServer.Core;
using EPiServer.Web.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Jalrelix.Api.Ids;
using Jalrelix.ClientConventions;
using Jalrelix.Helpers;

namespace Jalrelix.EPiServer.Cms
{
	public static class CmsClientConventions
    {
        public static void ApplyCmsConventions(IClient client)
        {
            // A null reference stays null instead of being wrapped, so empty reference fields are
            // indexed as null.
            client.Conventions.ForInstancesOf<object>().FieldsOfType<PageReference>()
                .ConvertBeforeSerializing(
                    x =>
                    x.IsNull()
                        ? (PageReference)null
                        : new IndexablePageReference(x));

            // Copies the references into a new collection, so the page's own collection is not
            // changed by indexing.
            client.Conventions.ForInstancesOf<object>().FieldsOfType<PageReferenceCollection>().ConvertBeforeSerializing(
                x =>
                    {
                        if (x.IsNull())
                        {
                            return null;
                        }
                        var ret = new PageReferenceCollection();
                        foreach (var item in x.Select(item => new IndexablePageReference(item)))
                        {
                            ret.Add(item);
                        }
                        return ret;
                    });
            
            // The id set here has to match the one PageBestBetSelector filters on, or best bets
            // will not find their pages.
            client.Conventions.ForInstancesOf<PageData>()
                .ExcludeField(x => x.IsReadOnly)
                .ExcludeField(x => x.IsModified)
                .ExcludeField(x => x.Property)
                .ExcludeField(x => x.ACL)
                .IncludeField(x => x.GetTimestamp())
                .IncludeField(x => x.RolesWithReadAccess())
                .IncludeField(x => x.SiteId())
                .IdIs(x => (DocumentId)x.GetIndexId())
                .UseJsonContract(type =>
                    { 
                        // Castle DynamicProxy builds its proxy types in DynamicProxyGenAssembly2.
                        // Using the base type builds the contract from the real page class rather
                        // than from the proxy.
                        if(type.Assembly.FullName.StartsWith("DynamicProxyGenAssembly2"))
                        {
                           type = type.BaseType;
                        }
                        return EPiSearchClient.Instance.Conventions.ContractResolver.CreateObjectContractPublic(type);
                    });

            // Strips HTML from every string field on pages before it is indexed.
            client.Conventions.ForInstancesOf<PageData>().FieldsOfType<string>().StripHtml();

            // Page references nested in other objects get the same shared contract, without the
            // read-only flag.
            client.Conventions.ForInstancesOf<PageReference>()
                .ExcludeField(x => x.IsReadOnly)
                .UseJsonContract(type => EPiSearchClient.Instance.Conventions.ContractResolver.CreateObjectContractPublic(type));

            // Files are indexed with their attachment content and their provider's name, not the
            // provider object, its local path or its parent folder.
            client.Conventions.ForInstancesOf<UnifiedFile>()
                .ExcludeField(x => x.BypassAccessCheck)
                .ExcludeField(x => x.LocalPath)
                .ExcludeField(x => x.Parent)
                .ExcludeField(x => x.Provider)
                .IncludeField(x => x.Attachment())
                .IncludeField(x => x.GetTimestamp())
                .IncludeField(x => x.RolesWithReadAccess())
                .IncludeField(x => x.SiteId())
                .IncludeField(x => x.Provider.ProviderName)
                .IdIs(x => (DocumentId)x.GetIndexId())
                .UseJsonContract(type => EPiSearchClient.Instance.Conventions.ContractResolver.CreateObjectContractPublic(type));
            
            // Summary metadata leaves out its raw dictionary and persistence flag.
            client.Conventions.ForInstancesOf<IUnifiedSummary>()
                .ExcludeField(x => x.CanPersist)
                .ExcludeField(x => x.Dictionary)
                .UseJsonContract(type => EPiSearchClient.Instance.Conventions.ContractResolver.CreateObjectContractPublic(type));

            client.Conventions.ForInstancesOf<VersioningSummary>()
                .ExcludeField(x => x.Parent)
                .UseJsonContract(type => EPiSearchClient.Instance.Conventions.ContractResolver.CreateObjectContractPublic(type));
        }
	}
}
