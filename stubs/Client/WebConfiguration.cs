// Stand-in for the Influx web client configuration types (menus, charts, colour scales, map layers, purge
// strategy, units, web application settings) and the client service reading the main menu from configuration.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FendaVia.Em2s;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.Client
{
    public enum ChartSerieType
    {
        Marker,
        Stair
    }

    public class ChartSerieStyle
    {
        public string Color { get; set; }

        public ChartSerieType SeriesType { get; set; }
    }

    public class ClientColorScale
    {
        public string Identifier { get; set; }

        public string Name { get; set; }
    }

    public class LocalizableTextItem
    {
        public string Culture { get; set; }

        public string Text { get; set; }
    }

    public class MainMenuItem
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public LocalizableTextItem[] LocalizableTitle { get; set; }

        public string Description { get; set; }

        public int Order { get; set; }

        public string IconName { get; set; }

        public string[] Roles { get; set; }

        public Guid? ViewId { get; set; }

        public string RouterLink { get; set; }

        public string ExternalUrl { get; set; }

        public MainMenuItem[] Children { get; set; }
    }

    public interface IClientService
    {
        MainMenuItem[] GetMenuItems(bool includeChildren);
    }

    public class ConfigurationClientService : IClientService
    {
        private readonly IConfiguration configuration;

        public ConfigurationClientService(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public MainMenuItem[] GetMenuItems(bool includeChildren)
        {
            var items = configuration.GetSection("MainMenuItems").Get<MainMenuItem[]>() ?? Array.Empty<MainMenuItem>();
            if (!includeChildren)
            {
                foreach (var item in items)
                {
                    item.Children = null;
                }
            }

            return items.OrderBy(i => i.Order).ToArray();
        }
    }

    public class MapLayerConfiguration
    {
        public MapLayerConfiguration()
        {
        }

        public MapLayerConfiguration(IEntityBase layer)
        {
            Id = layer.Id.ToString();
            Name = layer.Name;
            LayerType = layer.GetType().Name;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string LayerType { get; set; }
    }

    public class ClientUnit
    {
        public ClientUnit()
        {
        }

        public ClientUnit(Unit unit)
        {
            Id = unit.Id;
            Name = unit.Name;
            Symbol = unit.Symbol;
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Symbol { get; set; }
    }

    public class ClientUnitConfiguration
    {
        public ClientUnitConfiguration()
        {
        }

        public ClientUnitConfiguration(Quantity quantity, ClientUnit unit, ClientUnit defaultDisplayUnit, IEnumerable<ClientUnit> units)
        {
            Id = quantity.Id;
            Name = quantity.Name;
            Unit = unit;
            DefaultDisplayUnit = defaultDisplayUnit;
            DisplayUnit = defaultDisplayUnit;
            Units = units.ToArray();
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public ClientUnit Unit { get; set; }

        public ClientUnit DefaultDisplayUnit { get; set; }

        public ClientUnit DisplayUnit { get; set; }

        public ClientUnit[] Units { get; set; } = Array.Empty<ClientUnit>();
    }

    public static class InfluxOpenApiGroups
    {
        public const string OfflineSimulation = nameof(OfflineSimulation);
    }
}

namespace FendaVia.Influx
{
    public class ColorScaleColor
    {
        public Color Color { get; set; }
    }

    public class ColorScaleValue
    {
        public double Value { get; set; }

        public ColorScaleColor Color { get; set; }
    }

    public class ColorScale : EntityBase
    {
        public string ColorIdentifier { get; set; }

        public List<ColorScaleValue> Values { get; set; } = new();
    }

    public class PurgeStrategyItem
    {
        public TimeSpan Retention { get; set; }
    }

    public class PurgeCustomStrategyChild : EntityBase
    {
        public PurgeStrategyItem ScalarData { get; set; }

        public PurgeStrategyItem SpatialData { get; set; }

        public List<EntityReference> ApplicableModelReferences { get; set; } = new();

        public IEnumerable<IEntityBase> ApplicableModels => ApplicableModelReferences.Select(r => r.Instance).OfType<IEntityBase>();
    }

    public class PurgeStrategy : EntityBase
    {
        public PurgeStrategyItem AcquiredScalarData { get; set; }

        public PurgeStrategyItem AcquiredSpatialData { get; set; }

        public PurgeStrategyItem ComputedScalarData { get; set; }

        public PurgeStrategyItem ComputedSpatialData { get; set; }

        public PurgeStrategyItem ModelScalarData { get; set; }

        public PurgeStrategyItem ModelSpatialData { get; set; }

        public List<PurgeCustomStrategyChild> CustomPurgeStrategies { get; set; } = new();
    }
}

namespace FendaVia.Influx.WebApi
{
    public class ClientEntity
    {
        public ClientEntity(IEntityBase entity)
        {
            Id = entity.Id;
            Name = entity.Name;
            TypeName = entity.GetType().Name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string TypeName { get; }
    }

    public class WebAppTimeSettings
    {
        public string TimeZone { get; set; }
    }

    public class WebAppSettings
    {
        public WebAppTimeSettings Time { get; set; } = new();
    }
}

namespace FendaVia.Influx.Simulation
{
    public class SimulationInfo
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
