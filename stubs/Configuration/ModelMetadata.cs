// Stand-in for the Em2s model metadata: entity types and their persisted properties, by reflection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.Metadata
{
    public interface IModelMetadata
    {
        TypeMetadata GetTypeMetadata(Type type);
    }

    public class ModelMetadata : IModelMetadata
    {
        private readonly ConcurrentDictionary<Type, TypeMetadata> types = new ConcurrentDictionary<Type, TypeMetadata>();

        public IEnumerable<TypeMetadata> Types => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => a.GetExportedTypes())
            .Where(t => typeof(IObjectBase).IsAssignableFrom(t) && !t.IsInterface && !t.ContainsGenericParameters)
            .Select(GetTypeMetadata)
            .ToArray();

        public TypeMetadata GetTypeMetadata(Type type)
        {
            return types.GetOrAdd(type, t => new TypeMetadata(t));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizableDisplayNameAttribute : Attribute
    {
        public LocalizableDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    public class TypeMetadata
    {
        public TypeMetadata(Type type)
        {
            ClrType = type;
            Name = type.Name;
            DataContractFullName = type.FullName;
            Properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new PropertyMetadata(p))
                .ToArray();
        }

        public Type ClrType { get; }

        public string Name { get; }

        public string DataContractFullName { get; }

        public PropertyMetadata[] Properties { get; }
    }

    public class PropertyMetadata
    {
        private readonly PropertyInfo property;

        public PropertyMetadata(PropertyInfo property)
        {
            this.property = property;
            IsConfigurationPersistable = ConfigurationPersistableObjectVisitorContext.IsPersistable(property);
        }

        public string DataMemberName => property.Name;

        public bool IsConfigurationPersistable { get; }

        public object GetValue(object instance)
        {
            return property.GetValue(instance);
        }
    }
}
