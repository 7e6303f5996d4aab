// Stand-in for the Em2s platform entity foundation (objects, entities, entity references).
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Em2s
{
    public interface IObjectBase
    {
        Guid Id { get; }
    }

    public interface IEntityBase : IObjectBase
    {
        string Name { get; }

        string Description { get; }

        string Mnemonic { get; }
    }

    public abstract class EntityBase : IEntityBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Description { get; set; }

        public string Mnemonic { get; set; }

        public List<string> Tags { get; set; } = new List<string>();

        public bool HasEntityTag(string tag)
        {
            return Tags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        }
    }

    public interface IEntityReference
    {
        Guid? Id { get; }
    }

    public class EntityReference : IEntityReference
    {
        // The field's name is read by reflection (OfflineEditFormInfo).
        private Guid? ownerId;

        public Guid? Id { get; set; }

        public Guid? OwnerId
        {
            get => ownerId;
            set => ownerId = value;
        }

        [JsonIgnore]
        public IObjectBase Instance
        {
            get => instance;
            set
            {
                instance = value;
                if (value != null)
                {
                    Id = value.Id;
                }
            }
        }

        private IObjectBase instance;
    }

    public class EntityReference<T> : EntityReference where T : class, IObjectBase
    {
        [JsonIgnore]
        public T Value => Instance as T;
    }

    public class ScalarTimeSeriesReference : EntityReference<ScalarTimeSeries>
    {
    }

    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }

    public class LocalizableString
    {
    }

    public class Dimension : EntityBase
    {
    }

    public class Unit : EntityBase
    {
        public string Symbol { get; set; }

        // A value in this unit is value * ConversionFactor + ConversionOffset in its dimension's base unit.
        public double ConversionFactor { get; set; } = 1;

        public double ConversionOffset { get; set; }

        public EntityReference<Dimension> DimensionReference { get; set; } = new EntityReference<Dimension>();

        [JsonIgnore]
        public Dimension Dimension => DimensionReference?.Value;
    }

    public class QuantityDisplayConfiguration
    {
        public int DecimalPlaces { get; set; }

        public EntityReference<Unit> DisplayUnitReference { get; set; } = new EntityReference<Unit>();

        [JsonIgnore]
        public Unit DisplayUnit => DisplayUnitReference?.Value;
    }

    public class Quantity : EntityBase
    {
        public EntityReference<Unit> UnitReference { get; set; } = new EntityReference<Unit>();

        [JsonIgnore]
        public Unit Unit => UnitReference?.Value;

        public QuantityDisplayConfiguration DisplayConfiguration { get; set; }
    }
}

namespace FendaVia.Em2s.Configuration
{
    public class ConfigurationVersionNotFoundException : Exception
    {
        public ConfigurationVersionNotFoundException() : base("Configuration version not found.")
        {
        }
    }

}

namespace Lordetro.Em2s.Application.Entities
{
    public class AttachedScalarTimeSeriesMapping : EntityBase
    {
        public string Tag { get; set; }

        public Guid? AttachedEntityId { get; set; }

        public EntityReference<EntityBase> OwnerEntityReference { get; set; } = new EntityReference<EntityBase>();

        [JsonIgnore]
        public EntityBase OwnerEntity => OwnerEntityReference?.Value;
    }
}
