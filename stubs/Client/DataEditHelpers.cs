// Stand-in for the Influx data edition helpers: parameter responses of the form items, aggregation of observed
// and forecast samples shown in a form, and the samples built back from what the web client sends.
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Client
{
    public static class DataEditTimeSeriesManagerHelper
    {
        private const double Tolerance = 1e-9;

        public static FormImpactedSeriesResponse CreateImpactedSeriesResponse(TimeContext timeContext, TimeSeriesBase<double> impactedTimeSeries, double valueToUse)
        {
            return new FormImpactedSeriesResponse
            {
                Id = impactedTimeSeries.Id,
                Name = impactedTimeSeries.Name,
                Time = timeContext.QueryTime,
                Value = valueToUse
            };
        }

        public static bool IsTimeSeriesCurrentParameter(DataSample<double> dataSample, double valueToUse)
        {
            return dataSample != null && Math.Abs(dataSample.Value - valueToUse) < Tolerance;
        }

        public static (double? Min, double? Max) GetScaledMinAndMax(DataEditFormItem dataEditFormItem, ITimeSeriesBase timeSeries)
        {
            if (dataEditFormItem is not DataEditFormTimeSeriesItem item)
            {
                return (null, null);
            }

            var quantity = timeSeries.Quantity;
            var decimals = quantity?.DisplayConfiguration?.DecimalPlaces;
            return (Round(Convert(quantity, item.Minimum), decimals), Round(Convert(quantity, item.Maximum), decimals));
        }

        private static double? Convert(Quantity quantity, double? value)
        {
            return value.HasValue ? quantity.ConvertToDisplayUnit(value.Value) : null;
        }

        private static double? Round(double? value, int? decimals)
        {
            return value.HasValue && decimals.HasValue ? Math.Round(value.Value, Math.Min(decimals.Value, 15)) : value;
        }
    }

    public static class FormTimeSeriesManagerHelper
    {
        public static IReadOnlyList<DataSample<T>> AggregateDataSamplesFromObservedAndForecastDataSamples<T>(
            IEnumerable<DataSample<T>> observedDataSamples, ForecastDataSamples<T> forecastDataSamples, DateTime timeOfReference)
        {
            var samples = observedDataSamples.Where(d => d.Time <= timeOfReference)
                .GroupBy(d => d.Time)
                .ToDictionary(g => g.Key, g => g.Last());

            foreach (var forecast in forecastDataSamples?.DataSamples ?? Enumerable.Empty<DataSample<T>>())
            {
                if (forecast.Time > timeOfReference)
                {
                    samples[forecast.Time] = forecast;
                }
            }

            return samples.Values.OrderBy(d => d.Time).ToList();
        }

        public static TimeSeriesObservedAndForecastDataSamples<double> CreateDoubleTimeSeriesObservedAndForecastDataSamples(
            ScalarTimeSeries timeSeries, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext)
        {
            var samples = formDataList.Where(d => d.Value.HasValue)
                .Select(d => new DataSample<double>(d.Time.TruncateMillisecond(), d.Value!.Value));

            return Split(timeSeries, samples, formTimeContext.TimeContext.QueryTime);
        }

        public static TimeSeriesObservedAndForecastDataSamples<TableField> CreateTableValueTimeSeriesObservedAndForecastDataSamples(
            ScalarTablePatternTimeSeries timeSeries, IEnumerable<FormDataResponse> formDataList, FormItemsTimeContextRequest formTimeContext)
        {
            var samples = formDataList.Where(d => d.TabValues != null)
                .Select(d => new DataSample<TableField>(
                    d.Time.TruncateMillisecond(),
                    new TableField(d.TabValues.Select(v => new double?[] { v.Value, v.TimeSpan }))));

            return Split(timeSeries, samples, formTimeContext.TimeContext.QueryTime);
        }

        private static TimeSeriesObservedAndForecastDataSamples<T> Split<T>(TimeSeriesBase<T> timeSeries, IEnumerable<DataSample<T>> samples, DateTime queryTime)
        {
            var ordered = samples.GroupBy(s => s.Time).Select(g => g.Last()).OrderBy(s => s.Time).ToList();
            var forecast = ordered.Where(s => s.Time > queryTime).ToList();

            return new TimeSeriesObservedAndForecastDataSamples<T>
            {
                TimeSeries = timeSeries,
                ObservedDataSamples = ordered.Where(s => s.Time <= queryTime).ToList(),
                ForecastDataSamples = forecast.Count > 0 ? new ForecastDataSamples<T>(new Forecast(queryTime), forecast) : null
            };
        }
    }
}
