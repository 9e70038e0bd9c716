/*
 * Stand-in for the add-on framework that hosts this CMS add-on: the shared search client, the
 * site mapping, the best-bet and admin UI extension points the add-on implements, and the admin
 * UI's document and error models. Only what the add-on and its example call.
 */
using System;
using System.Collections.Generic;
using Jalrelix.Api.Querying;

namespace Jalrelix.EPiServer
{
    public static class EPiSearchClient
    {
        private static readonly IClient instance = new Client();

        public static IClient Instance { get { return instance; } }
    }

    public class SiteMappingConfiguration
    {
        private static readonly SiteMappingConfiguration instance = new SiteMappingConfiguration();

        public static SiteMappingConfiguration Instance { get { return instance; } }

        /// <summary>The id the index knows the running site by.</summary>
        public string SiteId { get { return Sites.SiteIdentity.Current; } }
    }
}

namespace Jalrelix.EPiServer.Sites
{
    public static class SiteIdentity
    {
        /// <summary>The site id of the CMS site that is running.</summary>
        public static string Current
        {
            get
            {
                var settings = global::EPiServer.Configuration.Settings.Instance;
                return settings == null ? null : settings.Parent.SiteId;
            }
        }
    }
}

namespace Jalrelix.EPiServer.Reflection
{
    public static class StaticTypeExtensions
    {
        public static bool Exists(string typeName)
        {
            return Type.GetType(typeName) != null;
        }
    }
}

namespace Jalrelix.EPiServer.BestBets
{
    /// <summary>A kind of target an editor can promote for a search phrase.</summary>
    public interface IBestBetSelector
    {
        IBestBetSelector Parse(string input);
        string Description { get; }
        Filter GetTargetSelectionFilter();
    }

    /// <summary>Names the client-side editor (a picker in an embedded script) that chooses the target.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BestBetTargetAttribute : Attribute
    {
        public BestBetTargetAttribute(string editor) { Editor = editor; }
        public string Editor { get; private set; }
        public string DisplayName { get; set; }
        public int SortOrder { get; set; }
    }
}

namespace Jalrelix.EPiServer.UI
{
    /// <summary>A script, embedded in the class's assembly, that the admin UI loads with the class.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EmbeddedJavascriptResourceAttribute : Attribute
    {
        public EmbeddedJavascriptResourceAttribute(string resourceName) { ResourceName = resourceName; }
        public string ResourceName { get; private set; }
    }

    /// <summary>A controller whose Index the admin UI's index overview shows as a part.</summary>
    public interface IIndexOverviewModule
    {
        System.Web.Mvc.PartialViewResult Index();
    }

    public interface IDocumentInterpreter
    {
        void ExtendDocumentInformation(IndexDocument indexDocument);
    }

    /// <summary>An indexed document as the admin UI's document details show it.</summary>
    public class IndexDocument
    {
        public IndexDocument(SearchHit hit)
        {
            Hit = hit;
            Headline = hit.Id;
            ExtendedInformation = new List<AdditionalInfo>();
        }

        public SearchHit Hit { get; private set; }
        public string Headline { get; set; }
        public string DisplayType { get; set; }
        public List<AdditionalInfo> ExtendedInformation { get; private set; }

        public class AdditionalInfo
        {
            public AdditionalInfo(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; private set; }
            public string Value { get; private set; }
        }
    }
}

namespace Jalrelix.EPiServer.UI.Models
{
    public class ErrorModel
    {
        public ErrorModel(string heading, string messageHtml, Exception exception)
        {
            Heading = heading;
            MessageHtml = messageHtml;
            Exception = exception;
        }

        public string Heading { get; private set; }
        public string MessageHtml { get; private set; }
        public Exception Exception { get; private set; }
    }
}
