/*
 * Stand-in for the search service and its client: a small working index kept in memory. Index
 * serializes each object with Newtonsoft.Json under the client's conventions and stores the JSON
 * document with its id and the names of its type, base types and interfaces; Delete removes
 * documents by id or by filter, and a missing id gives a ServiceException with HTTP 404, as the
 * service answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Jalrelix.Api;
using Jalrelix.Api.Ids;
using Jalrelix.Api.Management;
using Jalrelix.Api.Querying;
using Jalrelix.ClientConventions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalrelix
{
    public interface IClient
    {
        DefaultConventions Conventions { get; }
        ITypeSearch<T> Search<T>();
        IndexResult Index(object item);
        BulkResult Index(IEnumerable<object> items);
        DeleteResult Delete(Type type, DocumentId id, Action<object> commandAction = null);
        DeleteResult Delete<T>(Expression<Func<T, Filter>> filter);
    }

    public class Client : IClient
    {
        private readonly InMemoryIndex index = new InMemoryIndex();

        public Client()
        {
            Conventions = new DefaultConventions();
        }

        public DefaultConventions Conventions { get; private set; }

        public ITypeSearch<T> Search<T>()
        {
            return new TypeSearch<T>(new SearchQuery(this, index, typeof(T)), null);
        }

        public IndexResult Index(object item)
        {
            var id = Conventions.IdOf(item);
            var serializer = new JsonSerializer { ContractResolver = Conventions.ContractResolver, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            index.Store(new SearchHit(id, TypeNames(item.GetType()), JObject.FromObject(item, serializer)));
            return new IndexResult { Ok = true, Id = id };
        }

        /// <summary>An item that can't be stored is reported in its result item, as the service does.</summary>
        public BulkResult Index(IEnumerable<object> items)
        {
            var watch = Stopwatch.StartNew();
            var results = new List<BulkResultItem>();
            foreach (var item in items)
            {
                try
                {
                    results.Add(new BulkResultItem { Ok = true, Id = Index(item).Id });
                }
                catch (Exception e)
                {
                    results.Add(new BulkResultItem { Ok = false, Error = e.Message });
                }
            }
            return new BulkResult { Items = results, Took = (int)watch.ElapsedMilliseconds };
        }

        public DeleteResult Delete(Type type, DocumentId id, Action<object> commandAction = null)
        {
            if (!index.Remove(id.ToString(), type.FullName))
            {
                throw new ServiceException(HttpStatusCode.NotFound, string.Format("Document {0} of type {1} not found", id, type.FullName));
            }
            return new DeleteResult { Ok = true, Id = id.ToString() };
        }

        public DeleteResult Delete<T>(Expression<Func<T, Filter>> filter)
        {
            var query = new SearchQuery(this, index, typeof(T)).With(filter);
            foreach (var hit in query.Matching())
            {
                index.Remove(hit.Id, typeof(T).FullName);
            }
            return new DeleteResult { Ok = true };
        }

        private static IList<string> TypeNames(Type type)
        {
            var names = type.GetInterfaces().Select(x => x.FullName).ToList();
            for (; type != null; type = type.BaseType) names.Add(type.FullName);
            return names;
        }
    }

    /// <summary>A stored document: its id, the names of its types and its JSON.</summary>
    public class SearchHit
    {
        public SearchHit(string id, IList<string> types, JObject document)
        {
            Id = id;
            Types = types;
            Document = document;
        }

        public string Id { get; private set; }
        public IList<string> Types { get; private set; }
        public JObject Document { get; private set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(HttpStatusCode statusCode, string message) : base(message) { StatusCode = statusCode; }
        public HttpStatusCode StatusCode { get; private set; }
    }
}

namespace Jalrelix.Api
{
    public class IndexResult
    {
        public bool Ok { get; set; }
        public string Id { get; set; }
    }

    public class BulkResultItem
    {
        public bool Ok { get; set; }
        public string Id { get; set; }
        public string Error { get; set; }
    }

    public class BulkResult
    {
        public IEnumerable<BulkResultItem> Items { get; set; }
        public int Took { get; set; }
    }

    public class DeleteResult
    {
        public bool Ok { get; set; }
        public string Id { get; set; }
    }
}

namespace Jalrelix.Api.Ids
{
    public class DocumentId
    {
        private readonly string id;

        public DocumentId(string id) { this.id = id; }

        public static implicit operator DocumentId(string id) { return new DocumentId(id); }

        public override string ToString() { return id; }
    }
}

namespace Jalrelix.Api.Management
{
    /// <summary>The documents of the index, by id.</summary>
    public class InMemoryIndex
    {
        private readonly Dictionary<string, SearchHit> documents = new Dictionary<string, SearchHit>();

        public void Store(SearchHit hit)
        {
            lock (documents) documents[hit.Id] = hit;
        }

        public bool Remove(string id, string typeName)
        {
            lock (documents)
            {
                SearchHit hit;
                return documents.TryGetValue(id, out hit) && hit.Types.Contains(typeName) && documents.Remove(id);
            }
        }

        public IList<SearchHit> Documents(string typeName)
        {
            lock (documents) return documents.Values.Where(x => x.Types.Contains(typeName)).ToList();
        }
    }
}

namespace Jalrelix.Helpers
{
    public static class ObjectExtensions
    {
        public static void ValidateNotNullArgument(this object argument, string name)
        {
            if (argument == null) throw new ArgumentNullException(name);
        }

        public static bool IsNull(this object value) { return value == null; }

        public static bool IsNotNull(this object value) { return value != null; }
    }
}
