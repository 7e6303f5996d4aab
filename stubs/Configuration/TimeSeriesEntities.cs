// Stand-in for the Em2s platform time series configuration entities (series, sources).
using System;
using FendaVia.Influx.Spatial;
using Newtonsoft.Json;

namespace FendaVia.Em2s.TimeSeries
{
    public interface ITimeSeriesBase : IEntityBase
    {
        Quantity Quantity { get; }
    }

    public interface ITimeSeries : ITimeSeriesBase
    {
    }

    public interface ITimeSeries<T> : ITimeSeries
    {
    }

    public abstract class TimeSeriesBase : EntityBase, ITimeSeries
    {
        public EntityReference<Quantity> QuantityReference { get; set; } = new EntityReference<Quantity>();

        [JsonIgnore]
        public Quantity Quantity => QuantityReference?.Value;

        public DateTime? FirstDataSampleTime { get; set; }

        public DateTime? LastDataSampleTime { get; set; }
    }

    public abstract class TimeSeriesBase<T> : TimeSeriesBase, ITimeSeries<T>
    {
        public TimeSeriesSource<T> Source { get; set; }
    }

    public abstract class TimeSeriesSource<T>
    {
    }

    public class ScalarTimeSeries : TimeSeriesBase<double>
    {
        public string ComputeMethod { get; set; }

        public bool IsCodedComputeMethod { get; set; }
    }

    public class SpatialTimeSeries : TimeSeriesBase<SpatialField>
    {
        public EntityReference<SpatialGrid> SpatialGridReference { get; set; } = new EntityReference<SpatialGrid>();

        [JsonIgnore]
        public SpatialGrid SpatialGrid => SpatialGridReference?.Value;
    }

    public class ScalarTablePatternTimeSeries : TimeSeriesBase<TableField>
    {
    }
}

namespace Lordetro.Em2s.Application.TimeSeries
{
    public class ModelDataSource<T> : FendaVia.Em2s.TimeSeries.TimeSeriesSource<T>
    {
    }
}
