/*
 * Stand-in for the search client's query side, run against the in-memory index: typed searches
 * with filters (Match, Before, ids), Take, projections read from the stored JSON, histogram and
 * terms facets, and the results with their hits, total and facets. Filter and projection
 * expressions are read for the field names they name, as the service's query would.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Jalrelix.Api;
using Jalrelix.Api.Facets;
using Jalrelix.Api.Management;
using Jalrelix.Api.Querying;
using Jalrelix.Api.Querying.Filters;
using Newtonsoft.Json.Linq;

namespace Jalrelix
{
    public interface ISearch<TResult>
    {
        SearchQuery Query { get; }
        Func<JObject, TResult> Projection { get; }
    }

    public interface ITypeSearch<TSource> : ISearch<TSource> { }

    internal class TypeSearch<T> : ITypeSearch<T>
    {
        public TypeSearch(SearchQuery query, Func<JObject, T> projection)
        {
            Query = query;
            Projection = projection ?? (x => x.ToObject<T>());
        }

        public SearchQuery Query { get; private set; }
        public Func<JObject, T> Projection { get; private set; }
    }

    /// <summary>What a search asks of the index; each step of a search gives a new one.</summary>
    public class SearchQuery
    {
        internal SearchQuery(Client client, InMemoryIndex index, Type type)
        {
            Client = client;
            Index = index;
            Type = type;
            Size = 10;
        }

        internal Client Client { get; private set; }
        internal InMemoryIndex Index { get; private set; }
        internal Type Type { get; private set; }
        internal List<Filter> Filters { get; private set; } = new List<Filter>();
        internal List<FacetRequest> Facets { get; private set; } = new List<FacetRequest>();
        internal int Size { get; set; }

        internal SearchQuery Copy()
        {
            var copy = (SearchQuery)MemberwiseClone();
            copy.Filters = new List<Filter>(Filters);
            copy.Facets = new List<FacetRequest>(Facets);
            return copy;
        }

        internal SearchQuery With(Filter filter)
        {
            var copy = Copy();
            copy.Filters.Add(filter);
            return copy;
        }

        /// <summary>Reads x => Filters.Match(x.Field, value), Filters.Before(x.Field, value) and their combinations with &amp;.</summary>
        internal SearchQuery With(LambdaExpression filter)
        {
            return With(Read(filter.Body));
        }

        private Filter Read(Expression filter)
        {
            if (filter.NodeType == ExpressionType.And)
            {
                return new AndFilter(Read(((BinaryExpression)filter).Left), Read(((BinaryExpression)filter).Right));
            }
            var call = filter as MethodCallExpression;
            if (call == null || call.Method.DeclaringType != typeof(Jalrelix.Filters))
            {
                throw new NotSupportedException("A filter expression calls Filters.Match or Filters.Before: " + filter);
            }
            var field = Client.Conventions.FieldNameConvention.GetFieldName(call.Arguments[0]);
            var value = Expression.Lambda(call.Arguments[1]).Compile().DynamicInvoke();
            return call.Method.Name == "Before" ? (Filter)new RangeFilter(field, (DateTime)value) : new TermFilter(field, value);
        }

        internal IList<SearchHit> Matching()
        {
            return Index.Documents(Type.FullName).Where(x => Filters.All(f => f.Matches(x))).ToList();
        }

        internal static IEnumerable<JToken> Values(JObject document, string field)
        {
            JToken token;
            if (!document.TryGetValue(field, out token))
            {
                token = document;
                foreach (var part in field.Split('.'))
                {
                    token = token is JObject ? token[part] : null;
                }
            }
            if (token == null || token.Type == JTokenType.Null) return new JToken[0];
            return token is JArray ? token.Children().ToList() : new List<JToken> { token };
        }

        /// <summary>The value of a field of a stored document, for projections.</summary>
        public static TValue Value<TValue>(JObject document, string field)
        {
            var token = Values(document, field).FirstOrDefault();
            return token == null ? default(TValue) : token.ToObject<TValue>();
        }
    }

    public class SearchResults<T> : IEnumerable<T>, IHasFacetResults<T>
    {
        private readonly Func<JObject, T> projection;

        internal SearchResults(IList<SearchHit> hits, Func<JObject, T> projection, int totalMatching, FacetResults facets)
        {
            Hits = hits;
            this.projection = projection;
            TotalMatching = totalMatching;
            Facets = facets;
        }

        public IList<SearchHit> Hits { get; private set; }
        public int TotalMatching { get; private set; }
        public FacetResults Facets { get; private set; }

        public IEnumerator<T> GetEnumerator() { return Hits.Select(x => projection(x.Document)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public interface IHasFacetResults<T>
    {
        FacetResults Facets { get; }
    }

    /// <summary>Filter methods to be named inside a Filter expression, which the search reads; they are not called.</summary>
    public static class Filters
    {
        public static Filter Match(this string field, string value) { throw NotCalled(); }
        public static Filter Match(this int field, int value) { throw NotCalled(); }
        public static Filter Before(DateTime field, DateTime value) { throw NotCalled(); }

        private static Exception NotCalled()
        {
            return new NotSupportedException("Filter methods are only named inside a Filter expression");
        }
    }

    public static class SearchExtensions
    {
        public static ITypeSearch<T> Filter<T>(this ITypeSearch<T> search, Expression<Func<T, Filter>> filter)
        {
            return new TypeSearch<T>(search.Query.With(filter), search.Projection);
        }

        public static ITypeSearch<T> Filter<T>(this ITypeSearch<T> search, Filter filter)
        {
            return new TypeSearch<T>(search.Query.With(filter), search.Projection);
        }

        public static ITypeSearch<T> Take<T>(this ITypeSearch<T> search, int size)
        {
            var query = search.Query.Copy();
            query.Size = size;
            return new TypeSearch<T>(query, search.Projection);
        }

        /// <summary>Each member of x named in the projection is read from the stored document's field.</summary>
        public static ISearch<TResult> Select<T, TResult>(this ITypeSearch<T> search, Expression<Func<T, TResult>> projection)
        {
            var document = Expression.Parameter(typeof(JObject), "document");
            var body = new FieldReader(search.Query.Client, projection.Parameters[0], document).Visit(projection.Body);
            return new TypeSearch<TResult>(search.Query, Expression.Lambda<Func<JObject, TResult>>(body, document).Compile());
        }

        /// <summary>The in-memory index answers at once, so results are not cached.</summary>
        public static ISearch<T> StaticallyCacheFor<T>(this ISearch<T> search, TimeSpan duration, System.Web.Caching.CacheDependency dependency)
        {
            return search;
        }

        public static ITypeSearch<T> HistogramFacetFor<T>(this ITypeSearch<T> search, Expression<Func<T, object>> field, int interval)
        {
            return WithFacet(search, new FacetRequest(search.Query.Client.Conventions.FieldNameConvention.GetFieldName(field), interval));
        }

        public static ITypeSearch<T> TermsFacetFor<T>(this ITypeSearch<T> search, Expression<Func<T, object>> field)
        {
            return WithFacet(search, new FacetRequest(search.Query.Client.Conventions.FieldNameConvention.GetFieldName(field), null));
        }

        public static SearchResults<T> GetResult<T>(this ISearch<T> search)
        {
            var query = search.Query;
            var hits = query.Matching();
            var facets = new FacetResults(query.Facets.Select(x => x.Compute(query, hits)));
            return new SearchResults<T>(hits.Take(query.Size).ToList(), search.Projection, hits.Count, facets);
        }

        public static HistogramFacet HistogramFacetFor<T>(this IHasFacetResults<T> results, Expression<Func<T, object>> field)
        {
            return (HistogramFacet)results.Facets[new ClientConventions.FieldNameConvention().GetFieldName(field)];
        }

        public static TermsFacet TermsFacetFor<T>(this IHasFacetResults<T> results, Expression<Func<T, object>> field)
        {
            return (TermsFacet)results.Facets[new ClientConventions.FieldNameConvention().GetFieldName(field)];
        }

        private static ITypeSearch<T> WithFacet<T>(ITypeSearch<T> search, FacetRequest facet)
        {
            var query = search.Query.Copy();
            query.Facets.Add(facet);
            return new TypeSearch<T>(query, search.Projection);
        }

        private class FieldReader : ExpressionVisitor
        {
            private readonly Client client;
            private readonly ParameterExpression source;
            private readonly ParameterExpression document;

            public FieldReader(Client client, ParameterExpression source, ParameterExpression document)
            {
                this.client = client;
                this.source = source;
                this.document = document;
            }

            public override Expression Visit(Expression node)
            {
                if ((node is MemberExpression || node is MethodCallExpression) && IsField(node))
                {
                    var field = client.Conventions.FieldNameConvention.GetFieldName(node);
                    return Expression.Call(typeof(SearchQuery).GetMethod("Value").MakeGenericMethod(node.Type), document, Expression.Constant(field));
                }
                return base.Visit(node);
            }

            private bool IsField(Expression node)
            {
                while (node is MemberExpression || node is MethodCallExpression)
                {
                    var call = node as MethodCallExpression;
                    if (call != null && call.Arguments.Count > (call.Object == null ? 1 : 0)) return false;
                    node = call == null ? ((MemberExpression)node).Expression : call.Object ?? call.Arguments[0];
                }
                return node == source;
            }
        }
    }
}

namespace Jalrelix.Api
{
    public class FacetResults : IEnumerable<Facet>
    {
        private readonly List<Facet> facets;

        public FacetResults(IEnumerable<Facet> facets) { this.facets = facets.ToList(); }

        public Facet this[string name] { get { return facets.FirstOrDefault(x => x.Name == name); } }

        public IEnumerator<Facet> GetEnumerator() { return facets.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Jalrelix.Api.Facets
{
    public abstract class Facet
    {
        public string Name { get; internal set; }
    }

    public class HistogramEntry
    {
        public int Key { get; internal set; }
        public int Count { get; internal set; }
    }

    public class HistogramFacet : Facet
    {
        public IList<HistogramEntry> Entries { get; internal set; }
    }

    public class TermCount
    {
        public string Term { get; internal set; }
        public int Count { get; internal set; }
    }

    public class TermsFacet : Facet, IEnumerable<TermCount>
    {
        internal IList<TermCount> Terms { get; set; }

        public IEnumerator<TermCount> GetEnumerator() { return Terms.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A facet asked for: a histogram when it has an interval, else terms.</summary>
    public class FacetRequest
    {
        public FacetRequest(string field, int? interval)
        {
            Field = field;
            Interval = interval;
        }

        public string Field { get; private set; }
        public int? Interval { get; private set; }

        /// <summary>Counts the hits' values; a field no stored document of the type has is an error, as in the service.</summary>
        internal Facet Compute(SearchQuery query, IList<SearchHit> hits)
        {
            if (!query.Index.Documents(query.Type.FullName).Any(x => SearchQuery.Values(x.Document, Field).Any()))
            {
                throw new ServiceException(HttpStatusCode.BadRequest, string.Format("No field [{0}] in the index for facet", Field));
            }
            var values = hits.SelectMany(x => SearchQuery.Values(x.Document, Field));
            if (Interval.HasValue)
            {
                var interval = Interval.Value;
                return new HistogramFacet
                {
                    Name = Field,
                    Entries = values.GroupBy(x => (int)Math.Floor((double)x / interval) * interval).OrderBy(x => x.Key)
                        .Select(x => new HistogramEntry { Key = x.Key, Count = x.Count() }).ToList()
                };
            }
            return new TermsFacet
            {
                Name = Field,
                Terms = values.GroupBy(x => x.ToString()).OrderByDescending(x => x.Count()).ThenBy(x => x.Key)
                    .Select(x => new TermCount { Term = x.Key, Count = x.Count() }).ToList()
            };
        }
    }
}

namespace Jalrelix.Api.Querying
{
    public abstract class Filter
    {
        public abstract bool Matches(SearchHit hit);

        public static Filter operator &(Filter left, Filter right)
        {
            return new Filters.AndFilter(left, right);
        }
    }
}

namespace Jalrelix.Api.Querying.Filters
{
    public class IdsFilter : Filter
    {
        public IdsFilter(IEnumerable<string> ids) { Ids = ids.ToList(); }

        public IList<string> Ids { get; private set; }

        public override bool Matches(SearchHit hit) { return Ids.Contains(hit.Id); }
    }

    public class TermFilter : Filter
    {
        public TermFilter(string field, object value)
        {
            Field = field;
            Value = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public string Field { get; private set; }
        public JToken Value { get; private set; }

        public override bool Matches(SearchHit hit) { return SearchQuery.Values(hit.Document, Field).Any(x => JToken.DeepEquals(x, Value)); }
    }

    public class AndFilter : Filter
    {
        private readonly Filter left, right;

        public AndFilter(Filter left, Filter right)
        {
            this.left = left;
            this.right = right;
        }

        public override bool Matches(SearchHit hit) { return left.Matches(hit) && right.Matches(hit); }
    }

    public class RangeFilter : Filter
    {
        public RangeFilter(string field, DateTime before)
        {
            Field = field;
            Before = before;
        }

        public string Field { get; private set; }
        public DateTime Before { get; private set; }

        public override bool Matches(SearchHit hit) { return SearchQuery.Values(hit.Document, Field).Any(x => (DateTime)x < Before); }
    }
}
