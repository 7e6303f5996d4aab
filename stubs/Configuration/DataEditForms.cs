// Stand-in for the Influx data edit form configuration entities (forms, groups, items).
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx
{
    public class DataEditForm : EntityBase
    {
        public bool IsTypeColumnHidden { get; set; }

        public List<DataEditFormGroup> Groups { get; set; } = new List<DataEditFormGroup>();

        public IEnumerable<TimeSeriesBase> GetScalarTimeSeries()
        {
            return Groups.SelectMany(g => g.Items).SelectMany(i => i.GetTimeSeries()).OfType<TimeSeriesBase>();
        }
    }

    public class DataEditFormGroup
    {
        public string Name { get; set; }

        public List<DataEditFormItem> Items { get; set; } = new List<DataEditFormItem>();
    }

    public abstract class DataEditFormItem : EntityBase
    {
        public string TypeName { get; set; }

        public DateTime? ConditionStart { get; set; }

        public DateTime? ConditionEnd { get; set; }

        public List<DataEditFormImpactedTimeSeries> ImpactedTimeSeries { get; set; } = new List<DataEditFormImpactedTimeSeries>();

        public abstract IEnumerable<ITimeSeries> GetTimeSeries();

        public bool IsConditionFullfilled(DateTime time)
        {
            return (ConditionStart == null || ConditionStart <= time) && (ConditionEnd == null || time <= ConditionEnd);
        }

        public IEnumerable<(TimeSeriesBase<double> TimeSeries, double? Value)> GetImpactedTimeSeriesAndValues(ITimeSeries timeSeries)
        {
            return ImpactedTimeSeries
                .Where(i => i.ParameterTimeSeriesId == null || i.ParameterTimeSeriesId == timeSeries.Id)
                .Where(i => i.TimeSeries != null)
                .Select(i => ((TimeSeriesBase<double>)i.TimeSeries, i.Value));
        }

        public string GetTypeName()
        {
            return TypeName;
        }
    }

    public class DataEditFormImpactedTimeSeries
    {
        public Guid? ParameterTimeSeriesId { get; set; }

        public ScalarTimeSeriesReference TimeSeriesReference { get; set; } = new ScalarTimeSeriesReference();

        [JsonIgnore]
        public ScalarTimeSeries TimeSeries => TimeSeriesReference?.Value;

        public double? Value { get; set; }
    }

    public class DataEditFormTimeSeriesItem : DataEditFormItem
    {
        public EntityReference<TimeSeriesBase> TimeSeriesReference { get; set; } = new EntityReference<TimeSeriesBase>();

        [JsonIgnore]
        public TimeSeriesBase TimeSeries => TimeSeriesReference?.Value;

        public double? Minimum { get; set; }

        public double? Maximum { get; set; }

        public override IEnumerable<ITimeSeries> GetTimeSeries()
        {
            return new ITimeSeries[] { TimeSeries };
        }
    }
}
