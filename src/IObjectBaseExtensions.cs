/*
 * Resolves the unloaded entity references of a configuration object by fetching their targets from
 * a configuration repository. A reference that points inside another owner entity is resolved by
 * loading that owner, collecting its embedded entities, including nested ones found by a recursive
 * walk, and picking the one whose Id matches. Any other reference is fetched directly by its own
 * Id. Two dictionaries local to each call cache owners and their embedded-entity lists, so
 * references sharing an owner reach the repository only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Extension methods for <see cref="IObjectBase"/>.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IObjectBaseExtensions
    {
        /// <summary>
        /// Loads all the entities references of the entity from the <see cref="IConfigurationRepository" />.
        /// </summary>
        /// <param name="entity">The entity to load.</param>
        /// <param name="repository">The repository in which retrieves the entities.</param>
        public static void LoadEntityReferencesFromRepository(this IObjectBase entity, IConfigurationRepository repository)
        {
            var entityReferenceProperties = ObjectHelper.GetEntityReferences(entity, ConfigurationPersistableObjectVisitorContext.Instance);
            var loadedParentEntities = new Dictionary<Guid, IObjectBase>();
            var loadedEmbeddedEntities = new Dictionary<Guid, IEnumerable<EmbeddedEntityProperty>>();
            foreach (var reference in entityReferenceProperties.Select(r => r.Reference))
            {
                // Only references that carry an Id but have no instance yet are resolved, and
                // references that are already loaded are left untouched.
                if (reference.Id != null && reference.Instance == null)
                {
                    // When the owner differs from the reference's own Id, the target lives inside
                    // the owner, so it is looked up among the owner's embedded entities instead of
                    // being fetched by its own Id.
                    if (reference.OwnerId != null && reference.OwnerId != reference.Id)
                    {
                        var ownerId = reference.OwnerId.Value;
                        if (!loadedParentEntities.TryGetValue(ownerId, out var parentEntity))
                        {
                            // The owner is fetched once per call and cached, so a second reference
                            // with the same OwnerId reuses it.
                            parentEntity = loadedParentEntities[ownerId] = repository.Get(ownerId);
                        }
                        if (!loadedEmbeddedEntities.TryGetValue(ownerId, out var embeddedEntities))
                        {
                            embeddedEntities = loadedEmbeddedEntities[ownerId] = GetEmbeddedEntities(parentEntity);
                        }

                        // If no embedded entity has a matching Id, the null-conditional leaves
                        // Instance null.
                        reference.Instance = embeddedEntities.FirstOrDefault(e => e.Id == reference.Id)?.Instance;
                    }
                    else
                    {
                        // Reached when OwnerId is null or equals the reference's Id, meaning the
                        // target is fetched from the repository by its own Id.
                        reference.Instance = repository.Get(reference.Id.Value);
                    }
                }
            }
        }

        private static IEnumerable<EmbeddedEntityProperty> GetEmbeddedEntities(IObjectBase ownerEntity)
        {
            var embeddedEntityProperties = ObjectHelper.GetEmbeddedEntities(ownerEntity, ConfigurationPersistableObjectVisitorContext.Instance);
            // The recursion starts with an empty visited set, and its results follow the owner's
            // direct embedded entities in the combined sequence.
            var recursives = GetEmbeddedEntitiesRecursively(new(), embeddedEntityProperties);

            return embeddedEntityProperties.Concat(recursives);
        }

        private static List<EmbeddedEntityProperty> GetEmbeddedEntitiesRecursively(HashSet<EmbeddedEntityProperty> visitedEmbeddedEntities, IEnumerable<EmbeddedEntityProperty> embeddedEntities)
        {
            var allEmbeddedEntities = new List<EmbeddedEntityProperty>();
            foreach (var embeddedEntityProperty in embeddedEntities)
            {
                // A property that has already been expanded is skipped, so repeated or cyclic
                // embeddings are not walked again.
                if (visitedEmbeddedEntities.Contains(embeddedEntityProperty))
                {
                    continue;
                }

                var property = embeddedEntityProperty.Property;
                // Only properties whose type derives from EntityReference are descended into, and
                // ScalarTimeSeriesReference properties are excluded, so their contents are never
                // expanded.
                if (!property.PropertyType.IsSubclassOf(typeof(EntityReference)) || property.PropertyType == typeof(ScalarTimeSeriesReference))
                {
                    continue;
                }

                visitedEmbeddedEntities.Add(embeddedEntityProperty);
                var childEmbeddedEntities = ObjectHelper.GetEmbeddedEntities(embeddedEntityProperty.Instance, ConfigurationPersistableObjectVisitorContext.Instance);
                allEmbeddedEntities.AddRange(childEmbeddedEntities);
                // The children of this property are added before anything found beneath them, so
                // shallower entities come earlier in the list.
                allEmbeddedEntities.AddRange(GetEmbeddedEntitiesRecursively(visitedEmbeddedEntities, childEmbeddedEntities));
            }

            return allEmbeddedEntities;
        }
    }
}
