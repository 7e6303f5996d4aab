// Stand-in for the Influx client DTOs of the data edition forms (requests and responses of the form time series)
// and for the client data table description.
using System;
using System.Collections.Generic;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    public enum FormDataSamplesType
    {
        Double,
        Table
    }

    public class FormItemsTimeContextRequest
    {
        public TimeContext TimeContext { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    public class FormItemsRequest
    {
        public List<Guid> FormsId { get; set; } = new();

        public FormItemsTimeContextRequest FormTimeContext { get; set; }
    }

    public class FormDataResponse
    {
        public DateTime Time { get; set; }

        public double? Value { get; set; }

        public List<FormTableDataSampleResponse> TabValues { get; set; }
    }

    public class FormTimeSeriesRequest
    {
        public Guid EditFormId { get; set; }

        public Guid TimeSeriesId { get; set; }

        public List<FormDataResponse> Data { get; set; } = new();
    }

    public class UpdateFormTimeSeriesRequest
    {
        public FormItemsTimeContextRequest FormTimeContext { get; set; }

        public List<FormTimeSeriesRequest> TimeSeries { get; set; } = new();
    }

    public class FormDetailsResponse
    {
        public Guid FormId { get; set; }

        public string Name { get; set; }

        public bool IsTypeColumnHidden { get; set; }

        public IReadOnlyList<FormItemResponse> Items { get; set; }
    }

    public class FormItemResponse
    {
        public FormItemResponse(DataEditFormItem item, string groupName)
        {
            Name = item.Name;
            GroupName = groupName;
        }

        public string Name { get; }

        public string GroupName { get; }

        public bool IsValueConditionFullfilled { get; set; }

        public IReadOnlyList<FormParameterResponse> Parameters { get; set; }
    }

    public class FormImpactedSeriesResponse
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime Time { get; set; }

        public double Value { get; set; }
    }

    public class FormParameterResponse
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        public IReadOnlyList<FormImpactedSeriesResponse> ImpactedSeries { get; set; }

        public bool IsCurrentParameter { get; set; }

        public string SymbolQuantity { get; set; }

        public IReadOnlyList<FormColumnResponse> Columns { get; set; }
    }

    public class FormColumnResponse
    {
        public int Id { get; set; }

        public object Data { get; set; }

        public string DataType { get; set; }

        public FormDataSamplesType DataSamplesType { get; set; }
    }

    public class FormDoubleDataSampleResponse
    {
        public FormDoubleDataSampleResponse(ClientFormattedDoubleDataSample dataSample)
        {
            Time = dataSample.Time;
            Value = dataSample.Value.Value;
            FormattedValue = dataSample.Value.FormattedValue;
        }

        public DateTime Time { get; }

        public double? Value { get; }

        public string FormattedValue { get; }
    }

    public class FormTableDataSampleResponse
    {
        public FormTableDataSampleResponse(double timeSpan, double? value)
        {
            TimeSpan = timeSpan;
            Value = value;
        }

        public double TimeSpan { get; }

        public double? Value { get; }
    }

    public class FormTableTimeSeriesResponse
    {
        public DateTime Time { get; set; }

        public IReadOnlyList<FormTableDataSampleResponse> TabValues { get; set; }
    }

    public enum DatatableColumnType
    {
        Text,
        Numeric,
        Date
    }

    public class DatatableColumn
    {
        public DatatableColumnType Type { get; private set; }

        public string Field { get; private set; }

        public string HeaderName { get; private set; }

        public string TooltipField { get; private set; }

        public DatatableColumn WithType(DatatableColumnType type)
        {
            Type = type;
            return this;
        }

        public DatatableColumn WithField(string field)
        {
            Field = field;
            return this;
        }

        public DatatableColumn WithHeaderName(string headerName)
        {
            HeaderName = headerName;
            return this;
        }

        public DatatableColumn WithTooltipField(string tooltipField)
        {
            TooltipField = tooltipField;
            return this;
        }
    }

    public class DataTable
    {
        public List<DatatableColumn> Columns { get; } = new();
    }
}
