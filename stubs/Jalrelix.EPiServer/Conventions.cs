/*
 * Stand-in for the search client's conventions: per-type rules for what goes into an indexed
 * document (excluded and included fields, conversions of fields of a type, the document id and
 * the JSON contract), the contract resolver that applies them when Newtonsoft.Json serializes,
 * and the field names that searches use to find a member in a stored document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Jalrelix.Api.Ids;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jalrelix.ClientConventions
{
    public class DefaultConventions
    {
        private readonly List<TypeConventionBuilder> types = new List<TypeConventionBuilder>();

        public DefaultConventions()
        {
            ContractResolver = new ConventionContractResolver(this);
            FieldNameConvention = new FieldNameConvention();
        }

        public ConventionContractResolver ContractResolver { get; private set; }
        public FieldNameConvention FieldNameConvention { get; private set; }

        public TypeConventionBuilder<T> ForInstancesOf<T>()
        {
            var builder = new TypeConventionBuilder<T>(this);
            lock (types) types.Add(builder);
            return builder;
        }

        /// <summary>The rules for the type, in the order they were given.</summary>
        internal IList<TypeConventionBuilder> For(Type type)
        {
            lock (types) return types.Where(x => x.Type.IsAssignableFrom(type)).ToList();
        }

        /// <summary>The id from the last IdIs rule for the item's type; without one the service makes one.</summary>
        internal string IdOf(object item)
        {
            var rule = For(item.GetType()).LastOrDefault(x => x.Id != null);
            return rule != null ? rule.Id(item).ToString() : Guid.NewGuid().ToString();
        }
    }

    public abstract class TypeConventionBuilder
    {
        internal readonly List<string> Excluded = new List<string>();
        internal readonly List<KeyValuePair<string, Func<object, object>>> Included = new List<KeyValuePair<string, Func<object, object>>>();
        internal readonly List<KeyValuePair<Type, Func<object, object>>> Conversions = new List<KeyValuePair<Type, Func<object, object>>>();

        internal Type Type { get; set; }
        internal Func<object, DocumentId> Id { get; set; }
        internal Func<Type, JsonContract> Contract { get; set; }
    }

    public class TypeConventionBuilder<T> : TypeConventionBuilder
    {
        private readonly DefaultConventions conventions;

        internal TypeConventionBuilder(DefaultConventions conventions)
        {
            this.conventions = conventions;
            Type = typeof(T);
        }

        public TypeConventionBuilder<T> ExcludeField(Expression<Func<T, object>> field)
        {
            Excluded.Add(conventions.FieldNameConvention.GetFieldName(field));
            return this;
        }

        public TypeConventionBuilder<T> IncludeField<TValue>(Expression<Func<T, TValue>> field)
        {
            var value = field.Compile();
            Included.Add(new KeyValuePair<string, Func<object, object>>(conventions.FieldNameConvention.GetFieldName(field), x => value((T)x)));
            return this;
        }

        public TypeConventionBuilder<T> IdIs(Func<T, DocumentId> id)
        {
            Id = x => id((T)x);
            return this;
        }

        public TypeConventionBuilder<T> UseJsonContract(Func<Type, JsonContract> contract)
        {
            Contract = contract;
            return this;
        }

        public FieldsOfTypeBuilder<T, TField> FieldsOfType<TField>()
        {
            return new FieldsOfTypeBuilder<T, TField>(this);
        }
    }

    public class FieldsOfTypeBuilder<T, TField>
    {
        internal FieldsOfTypeBuilder(TypeConventionBuilder<T> type) { Type = type; }

        internal TypeConventionBuilder<T> Type { get; private set; }

        /// <summary>Each field of type TField is replaced by what convert makes of it before it is written.</summary>
        public TypeConventionBuilder<T> ConvertBeforeSerializing(Func<TField, object> convert)
        {
            Type.Conversions.Add(new KeyValuePair<Type, Func<object, object>>(typeof(TField), x => convert((TField)x)));
            return Type;
        }
    }

    public static class FieldsOfTypeExtensions
    {
        public static TypeConventionBuilder<T> StripHtml<T>(this FieldsOfTypeBuilder<T, string> fields)
        {
            return fields.ConvertBeforeSerializing(x => x == null ? null : Regex.Replace(x, "<[^>]*>", string.Empty));
        }
    }

    /// <summary>Builds JSON contracts with the conventions of every type rule that fits the type.</summary>
    public class ConventionContractResolver : DefaultContractResolver
    {
        private readonly DefaultConventions conventions;

        internal ConventionContractResolver(DefaultConventions conventions) { this.conventions = conventions; }

        public JsonObjectContract CreateObjectContractPublic(Type type)
        {
            return CreateObjectContract(type);
        }

        /// <summary>Not cached, so rules added later apply to the next document.</summary>
        public override JsonContract ResolveContract(Type type)
        {
            var rule = conventions.For(type).LastOrDefault(x => x.Contract != null);
            return rule != null ? rule.Contract(type) : CreateContract(type);
        }

        protected override JsonObjectContract CreateObjectContract(Type type)
        {
            var contract = base.CreateObjectContract(type);
            foreach (var rule in conventions.For(type))
            {
                foreach (var name in rule.Excluded)
                {
                    Remove(contract, name);
                }
                foreach (var field in rule.Included)
                {
                    Remove(contract, field.Key);
                    contract.Properties.Add(new JsonProperty
                    {
                        PropertyName = field.Key, UnderlyingName = field.Key, PropertyType = typeof(object), DeclaringType = type,
                        Readable = true, ValueProvider = new FuncValueProvider(field.Value)
                    });
                }
                foreach (var conversion in rule.Conversions)
                {
                    foreach (var property in contract.Properties.Where(x => conversion.Key.IsAssignableFrom(x.PropertyType)))
                    {
                        var inner = property.ValueProvider;
                        var convert = conversion.Value;
                        property.ValueProvider = new FuncValueProvider(x => convert(inner.GetValue(x)));
                        property.PropertyType = typeof(object);
                    }
                }
            }
            return contract;
        }

        private static void Remove(JsonObjectContract contract, string name)
        {
            var property = contract.Properties.FirstOrDefault(x => x.UnderlyingName == name);
            if (property != null) contract.Properties.Remove(property);
        }

        private class FuncValueProvider : IValueProvider
        {
            private readonly Func<object, object> getter;

            public FuncValueProvider(Func<object, object> getter) { this.getter = getter; }

            public object GetValue(object target) { return getter(target); }

            public void SetValue(object target, object value) { throw new NotSupportedException("Computed fields are only written"); }
        }
    }

    /// <summary>
    /// Names a member path by its members and methods joined by dots: x => x.PageLink.ID gives
    /// "PageLink.ID", x => x.GetTimestamp() gives "GetTimestamp".
    /// </summary>
    public class FieldNameConvention
    {
        public string GetFieldName(Expression expression)
        {
            var lambda = expression as LambdaExpression;
            var node = lambda != null ? lambda.Body : expression;
            var names = new List<string>();
            while (node != null)
            {
                if (node.NodeType == ExpressionType.Convert)
                {
                    node = ((UnaryExpression)node).Operand;
                }
                else if (node is MemberExpression)
                {
                    names.Insert(0, ((MemberExpression)node).Member.Name);
                    node = ((MemberExpression)node).Expression;
                }
                else if (node is MethodCallExpression)
                {
                    var call = (MethodCallExpression)node;
                    names.Insert(0, call.Method.Name);
                    node = call.Object ?? call.Arguments.FirstOrDefault();
                }
                else
                {
                    break;
                }
            }
            return string.Join(".", names);
        }
    }
}
