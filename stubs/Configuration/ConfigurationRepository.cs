// Stand-in for the Em2s configuration repository: entities of one version, stored as JSON in the ConfigurationEntity table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Sql;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace FendaVia.Em2s.Configuration
{
    public class ObjectPropertyCriteria
    {
        public ObjectPropertyCriteria(string propertyName, object value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }

        public object Value { get; }
    }

    public class ObjectCriteria
    {
        public List<Type> Types { get; } = new List<Type>();

        public List<Guid> ObjectIds { get; } = new List<Guid>();

        public List<ObjectPropertyCriteria> Properties { get; } = new List<ObjectPropertyCriteria>();

        public bool FlattenEmbedded { get; set; }
    }

    public interface IConfigurationRepository : IDisposable
    {
        IEntityBase[] Get(ObjectCriteria criteria);

        IEntityBase Get(Guid id);

        T Get<T>(Guid id) where T : class, IEntityBase;
    }

    public interface IConfigurationRepositoriesFactory
    {
        IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version);
    }

    public class ConfigurationRepositoriesFactory : IConfigurationRepositoriesFactory
    {
        private readonly string connectionString;

        public ConfigurationRepositoriesFactory(IConfiguration configuration)
        {
            connectionString = configuration.GetConnectionString("DefaultEm2sRepository");
        }

        public IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version)
        {
            return new ConfigurationRepository(connectionString, version.Id);
        }
    }

    public class ConfigurationRepository : IConfigurationRepository
    {
        private static readonly ConcurrentDictionary<string, Type> TypesByName = new ConcurrentDictionary<string, Type>();

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly IEntityBase[] entities;
        private readonly IEntityBase[] flattened;
        private readonly Dictionary<Guid, IEntityBase> byId = new Dictionary<Guid, IEntityBase>();

        public ConfigurationRepository(string connectionString, int versionId)
        {
            var loaded = new List<IEntityBase>();
            using (var connection = SqliteDatabase.Open(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT TypeName, Json FROM ConfigurationEntity WHERE VersionId = $version";
                command.Parameters.AddWithValue("$version", versionId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    loaded.Add((IEntityBase)JsonConvert.DeserializeObject(reader.GetString(1), ResolveType(reader.GetString(0)), JsonSettings));
                }
            }

            entities = loaded.ToArray();
            flattened = ObjectHelper.FlattenEmbeddedEntities(entities, ConfigurationPersistableObjectVisitorContext.Instance)
                .OfType<IEntityBase>().ToArray();
            foreach (var entity in entities.Concat(flattened))
            {
                byId.TryAdd(entity.Id, entity);
            }
            foreach (var entity in entities)
            {
                foreach (var property in ObjectHelper.GetEntityReferences(entity, ConfigurationPersistableObjectVisitorContext.Instance))
                {
                    if (property.Reference.Id != null && byId.TryGetValue(property.Reference.Id.Value, out var instance))
                    {
                        property.Reference.Instance = instance;
                    }
                }
            }
        }

        public IEntityBase[] Get(ObjectCriteria criteria)
        {
            return (criteria.FlattenEmbedded ? flattened : entities)
                .Where(e => criteria.Types.Count == 0 || criteria.Types.Any(t => t.IsInstanceOfType(e)))
                .Where(e => criteria.ObjectIds.Count == 0 || criteria.ObjectIds.Contains(e.Id))
                .Where(e => criteria.Properties.All(p => Equals(e.GetType().GetProperty(p.PropertyName)?.GetValue(e), p.Value)))
                .ToArray();
        }

        public IEntityBase Get(Guid id)
        {
            return byId.GetValueOrDefault(id);
        }

        public T Get<T>(Guid id) where T : class, IEntityBase
        {
            return Get(id) as T;
        }

        public void Dispose()
        {
        }

        private static Type ResolveType(string typeName)
        {
            return TypesByName.GetOrAdd(typeName, name => Type.GetType(name)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name.Split(',')[0].Trim())).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException($"Unknown configuration entity type '{name}'."));
        }
    }

    public static class ConfigurationRepositoryExtensions
    {
        public static T[] GetEntities<T>(this IConfigurationRepository repository, IModelMetadata modelMetadata)
        {
            var criteria = new ObjectCriteria { FlattenEmbedded = true };
            criteria.Types.Add(typeof(T));
            return repository.Get(criteria).OfType<T>().ToArray();
        }

        public static T GetEntity<T>(this IConfigurationRepository repository, Guid id, IModelMetadata modelMetadata) where T : class, IEntityBase
        {
            return repository.Get<T>(id);
        }
    }
}
