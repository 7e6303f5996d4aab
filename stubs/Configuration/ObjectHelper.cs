// Stand-in for the Em2s object visitor helpers: embedded entities and entity references of persisted objects.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaVia.Em2s.Configuration;
using Newtonsoft.Json;

namespace FendaVia.Em2s.Configuration
{
    public sealed class ConfigurationPersistableObjectVisitorContext
    {
        public static readonly ConfigurationPersistableObjectVisitorContext Instance = new ConfigurationPersistableObjectVisitorContext();

        private readonly ConcurrentDictionary<Type, PropertyInfo[]> properties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        internal PropertyInfo[] GetPersistableProperties(Type type)
        {
            return properties.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(IsPersistable)
                .ToArray());
        }

        internal static bool IsPersistable(PropertyInfo property)
        {
            return property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                   && property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }
    }

    public class EmbeddedEntityProperty
    {
        public EmbeddedEntityProperty(PropertyInfo property, IObjectBase instance)
        {
            Property = property;
            Instance = instance;
        }

        public Guid Id => Instance.Id;

        public PropertyInfo Property { get; }

        public IObjectBase Instance { get; }
    }

    public class EntityReferenceProperty
    {
        public EntityReferenceProperty(EntityReference reference)
        {
            Reference = reference;
        }

        public EntityReference Reference { get; }
    }
}

namespace FendaVia.Em2s
{
    public static class ObjectHelper
    {
        public static IEnumerable<EntityReferenceProperty> GetEntityReferences(object instance, ConfigurationPersistableObjectVisitorContext context)
        {
            var references = new List<EntityReferenceProperty>();
            Walk(instance, context, new List<EmbeddedEntityProperty>(), references, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return references;
        }

        public static IEnumerable<EmbeddedEntityProperty> GetEmbeddedEntities(object instance, ConfigurationPersistableObjectVisitorContext context)
        {
            var embedded = new List<EmbeddedEntityProperty>();
            Walk(instance, context, embedded, new List<EntityReferenceProperty>(), new HashSet<object>(ReferenceEqualityComparer.Instance));
            return embedded;
        }

        public static IEnumerable<IObjectBase> FlattenEmbeddedEntities(IEnumerable<IObjectBase> objects, ConfigurationPersistableObjectVisitorContext context)
        {
            return objects
                .SelectMany(o => new[] { o }.Concat(GetEmbeddedEntities(o, context).Select(e => e.Instance)))
                .Distinct(ReferenceEqualityComparer.Instance)
                .Cast<IObjectBase>()
                .ToArray();
        }

        private static void Walk(object instance, ConfigurationPersistableObjectVisitorContext context,
            List<EmbeddedEntityProperty> embedded, List<EntityReferenceProperty> references, HashSet<object> visited)
        {
            if (!visited.Add(instance))
            {
                return;
            }

            foreach (var property in context.GetPersistableProperties(instance.GetType()))
            {
                Visit(property.GetValue(instance), property, context, embedded, references, visited);
            }
        }

        private static void Visit(object value, PropertyInfo property, ConfigurationPersistableObjectVisitorContext context,
            List<EmbeddedEntityProperty> embedded, List<EntityReferenceProperty> references, HashSet<object> visited)
        {
            switch (value)
            {
                case null:
                case string:
                case Type:
                case ValueType:
                    return;
                case EntityReference reference:
                    references.Add(new EntityReferenceProperty(reference));
                    return;
                case IObjectBase entity:
                    if (!visited.Contains(entity))
                    {
                        embedded.Add(new EmbeddedEntityProperty(property, entity));
                    }
                    Walk(entity, context, embedded, references, visited);
                    return;
                case IEnumerable items:
                    foreach (var item in items)
                    {
                        Visit(item, property, context, embedded, references, visited);
                    }
                    return;
                default:
                    Walk(value, context, embedded, references, visited);
                    return;
            }
        }
    }
}
