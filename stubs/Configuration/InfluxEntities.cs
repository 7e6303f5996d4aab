// Stand-in for the Influx configuration entities (simulation templates, connectors, areas, rain, spatial grids, series sources).
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using Newtonsoft.Json;

namespace FendaVia.Influx
{
    public class SimulationTemplate : EntityBase
    {
        public TimeSpan Initialization { get; set; }

        public List<EntityReference<InfluxDataConnector>> ConnectorReferences { get; set; } = new List<EntityReference<InfluxDataConnector>>();

        [JsonIgnore]
        public IList<InfluxDataConnector> Connectors => ConnectorReferences.Select(r => r.Value).Where(c => c != null).ToList();

        public List<SimulationTemplateLoop> Loops { get; set; } = new List<SimulationTemplateLoop>();

        public List<EntityReference<DataEditForm>> OfflineEditFormReferences { get; set; } = new List<EntityReference<DataEditForm>>();

        [JsonIgnore]
        public IEnumerable<DataEditForm> OfflineEditForms => OfflineEditFormReferences.Select(r => r.Value).Where(f => f != null);

        public Dictionary<Guid, TimeSeriesSimulationOption> SeriesOptions { get; set; }
    }

    public class SimulationTemplateLoop : EntityBase
    {
        public bool UseTimeStep { get; set; }

        public TimeSpan TimeStep { get; set; }

        public bool UseRunExecutionMaxDuration { get; set; }

        public TimeSpan RunExecutionMaxDuration { get; set; }

        public List<EntityReference<EntityBase>> TaskReferences { get; set; } = new List<EntityReference<EntityBase>>();

        [JsonIgnore]
        public List<EntityBase> Tasks => TaskReferences.Select(r => r.Value).ToList();
    }

    public class RainArea : EntityBase
    {
    }

    public abstract class HydraulicEventDefinitionBase : EntityBase
    {
        public Dictionary<string, string> ValueDefinitions { get; set; } = new Dictionary<string, string>();

        public IEnumerable<KeyValuePair<string, string>> GetValueDefinitions()
        {
            return ValueDefinitions;
        }
    }
}

namespace FendaVia.Influx.Entities
{
    public class InfluxDataConnector : EntityBase
    {
    }

    public class DataConnectorSource<T> : TimeSeriesSource<T>
    {
        public EntityReference<InfluxDataConnector> DataConnectorReference { get; set; } = new EntityReference<InfluxDataConnector>();
    }

    public class Area : EntityBase
    {
        public EntityReference<Area> ParentReference { get; set; } = new EntityReference<Area>();

        public string GetFullName()
        {
            var parent = ParentReference?.Value;
            return parent == null ? Name : parent.GetFullName() + " / " + Name;
        }
    }
}

namespace FendaVia.Influx.Entities.HydraulicEvent
{
    public class PredefinedHydraulicEventDefinition : HydraulicEventDefinitionBase
    {
        public int Order { get; set; }
    }

    public class HydraulicEventRainDefinition : HydraulicEventDefinitionBase
    {
    }

}

namespace FendaVia.Influx.HydraulicEvent.Entities
{
    public class ConfigurableDefinition : HydraulicEventDefinitionBase
    {
    }
}

namespace FendaVia.Influx.Entities.Rain
{
    public class RainProject : EntityBase
    {
        public ManualProjectEntityRainfall ManualProjectEntityRainfall { get; set; } = new ManualProjectEntityRainfall();
    }

    public class ManualProjectEntityRainfall
    {
        public List<ManualProjectEntityRainfallElement> ManualProjectEntityRainfallElements { get; set; } = new List<ManualProjectEntityRainfallElement>();
    }

    public class ManualProjectEntityRainfallElement
    {
        public double DurationMinutes { get; set; }

        public double ValueMillimetersPerHour { get; set; }
    }
}

namespace FendaVia.Influx.TimeSeries
{
    public class ManualDataSource<T> : TimeSeriesSource<T>, IManualDataSource
    {
    }
}

namespace FendaVia.Influx.Spatial
{
    public class ProjectionSystem : EntityBase
    {
    }

    public abstract class SpatialGrid : EntityBase
    {
    }

    public class SpatialGridInflux : SpatialGrid
    {
        public int Columns { get; set; }

        public int Rows { get; set; }

        public List<SpatialGridCell> Cells { get; set; } = new List<SpatialGridCell>();
    }

    public class SpatialGridCell
    {
        public int Column { get; set; }

        public int Row { get; set; }
    }
}

namespace FendaVia.Influx
{
    public interface IMappable
    {
    }

    public class MapLayer : EntityBase
    {
    }

    public class DefaultMapSettings : EntityBase
    {
        public List<MapLayer> Layers { get; set; } = new List<MapLayer>();

        public bool EnableBackgroundSelector { get; set; }
    }

    public class GuiSettings : EntityBase
    {
        public TimeSpan TimeSliderSmallChange { get; set; }

        public TimeSpan TimeSliderLargeChange { get; set; }

        public TimeSpan TimeSliderHugeChange { get; set; }

        public TimeSpan NavigationFutureMaximumOffset { get; set; }

        public bool DisplayAsClosingPercentage { get; set; }

        public bool DisplayPositionDataOnValveScheme { get; set; }

        public bool DisplayCurrentValueInLegend { get; set; }

        public EntityReference<ColorScale> OperatingModeColorScaleReference { get; set; } = new EntityReference<ColorScale>();

        [JsonIgnore]
        public ColorScale OperatingModeColorScale => OperatingModeColorScaleReference?.Value;
    }
}

namespace FendaVia.Influx.Entities.Models
{
    public class OldRainfallModel : EntityBase
    {
    }
}
