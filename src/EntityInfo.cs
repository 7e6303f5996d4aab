/*
 * Holds a small snapshot of an entity's identity and descriptive fields. It is filled either from
 * a full entity, using model metadata for the type name, or from a bare Guid with an optional
 * owner id.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Metadata;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Entità "minima" per osservazioni esterne
    /// </summary>
    public class EntityInfo
    {
        /// <summary>
        /// Set only by the constructors that take an entity, and SetEntity relies on it.
        /// </summary>
        private readonly IModelMetadata modelMetadata;

        public EntityInfo(IEntityBase entity, IModelMetadata modelMetadata)
        {
            this.modelMetadata = modelMetadata;
            SetEntity(entity);
        }

        public EntityInfo(IEntityBase entity, Guid? ownerId, IModelMetadata modelMetadata)
        {
            this.modelMetadata = modelMetadata;
            SetEntity(entity);
            OwnerId = ownerId;
        }

        public EntityInfo(Guid entityId)
        {
            Id = entityId;
        }

        public EntityInfo(Guid entityId, Guid? ownerId)
        {
            Id = entityId;
            OwnerId = ownerId;
        }

        /// <summary>
        /// True only after SetEntity has copied an entity's fields; the Guid-only constructors
        /// leave it false.
        /// </summary>
        public bool IsPopulated { get; private set; }

        public Guid? OwnerId { get; private set; }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string EntityType { get; set; }

        public string Mnemonic { get; set; }

        public string Description { get; set; }

        public void SetEntity(IEntityBase entity)
        {
            var typeMetadata = modelMetadata.GetTypeMetadata(entity.GetType());
            Id = entity.Id;
            Name = entity.Name;
            Description = entity.Description;
            Mnemonic = entity.Mnemonic;
            // Uses the data contract full name when the metadata knows the runtime type, and
            // otherwise just the CLR class name.
            EntityType = typeMetadata == null ? entity.GetType().Name : typeMetadata.DataContractFullName;
            IsPopulated = true;
        }
    }
}
