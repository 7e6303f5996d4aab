// Stand-in for the Influx client value formatting (quantities' display format, formatted values and data samples
// sent to the web client) and for the Influx DateTime extensions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Em2s
{
    public enum StandardQuantities
    {
        Percentage
    }
}

namespace FendaVia.Influx
{
    public static class DateTimeExtensions
    {
        public static DateTime TruncateMillisecond(this DateTime dateTime)
        {
            return DateTimeHelper.RoundToSeconds(dateTime);
        }
    }
}

namespace FendaVia.Influx.Client
{
    public readonly struct ClientFormattedDoubleValue
    {
        public ClientFormattedDoubleValue(double? value, string formattedValue, string formattedValueWithUnit)
        {
            Value = value;
            FormattedValue = formattedValue;
            FormattedValueWithUnit = formattedValueWithUnit;
        }

        public double? Value { get; }

        public string FormattedValue { get; }

        public string FormattedValueWithUnit { get; }

        public static ClientFormattedDoubleValue CreateEmpty()
        {
            return new ClientFormattedDoubleValue(null, string.Empty, string.Empty);
        }
    }

    public class ClientFormattedDoubleDataSample
    {
        public ClientFormattedDoubleDataSample(DateTime time, ClientFormattedDoubleValue value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time { get; }

        public ClientFormattedDoubleValue Value { get; }
    }

    public static class QuantityFormattingExtensions
    {
        private const int DefaultDecimalPlaces = 2;

        public static ClientFormattedDoubleValue? ConvertAndFormatToDisplayUnit(this Quantity quantity, double value, int maximumDecimalPlaces)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }

            value = quantity.ConvertToDisplayUnit(value);
            var decimals = Math.Min(quantity?.DisplayConfiguration?.DecimalPlaces ?? DefaultDecimalPlaces, maximumDecimalPlaces);
            var formatted = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
            var symbol = quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? quantity?.Unit?.Symbol;

            return new ClientFormattedDoubleValue(value, formatted, string.IsNullOrEmpty(symbol) ? formatted : formatted + " " + symbol);
        }

        public static double ConvertToDisplayUnit(this Quantity quantity, double value)
        {
            var unit = quantity?.Unit;
            var displayUnit = quantity?.DisplayConfiguration?.DisplayUnit;
            if (unit == null || displayUnit == null || unit.Id == displayUnit.Id)
            {
                return value;
            }

            return (value * unit.ConversionFactor + unit.ConversionOffset - displayUnit.ConversionOffset) / displayUnit.ConversionFactor;
        }

        public static ClientFormattedDoubleDataSample ConvertAndFormatToDisplayUnit(this Quantity quantity, DataSample<double> dataSample)
        {
            var value = quantity.ConvertAndFormatToDisplayUnit(dataSample.Value, int.MaxValue) ?? ClientFormattedDoubleValue.CreateEmpty();
            return new ClientFormattedDoubleDataSample(dataSample.Time, value);
        }
    }

    public class ClientTimeSeriesInformation
    {
        public ClientTimeSeriesInformation(TimeSeriesBase timeSeries)
        {
            Id = timeSeries.Id;
            Name = timeSeries.Name;
            QuantityId = timeSeries.Quantity?.Id;
            Symbol = timeSeries.Quantity?.DisplayConfiguration?.DisplayUnit?.Symbol ?? timeSeries.Quantity?.Unit?.Symbol;
        }

        public Guid Id { get; }

        public string Name { get; }

        public Guid? QuantityId { get; }

        public string Symbol { get; }
    }

    public class ClientDoubleDataSample : FormDoubleDataSampleResponse
    {
        public ClientDoubleDataSample(DataSample<double> dataSample, Quantity quantity)
            : base(quantity.ConvertAndFormatToDisplayUnit(dataSample))
        {
        }
    }

    public class ClientDoubleDataSampleResult
    {
        public ClientDoubleDataSampleResult(ClientTimeSeriesInformation timeSeries, IEnumerable<ClientDoubleDataSample> dataSamples)
        {
            TimeSeries = timeSeries;
            DataSamples = dataSamples.ToArray();
        }

        public ClientTimeSeriesInformation TimeSeries { get; }

        public ClientDoubleDataSample[] DataSamples { get; }
    }
}
