// Stand-in for the Em2s time series sample types (observed samples, forecasts, per-series sample sets).
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Em2s.TimeSeries
{
    public enum DataSampleQuality : byte
    {
        Good = 0,
        Uncertain = 1,
        Bad = 2
    }

    [Flags]
    public enum DataSampleStatus
    {
        None = 0,
        Valid = 1,
        Missing = 2
    }

    public class DataSample<T>
    {
        public DataSample(DateTime time, T value)
            : this(time, value, DataSampleStatus.Valid)
        {
        }

        public DataSample(DateTime time, T value, DataSampleStatus status, DataSampleQuality quality = DataSampleQuality.Good)
        {
            Time = time;
            Value = value;
            Status = status;
            Quality = quality;
        }

        public DateTime Time { get; }

        public T Value { get; }

        public DataSampleStatus Status { get; }

        public DataSampleQuality Quality { get; }

        public bool IsValid => (Status & DataSampleStatus.Valid) != 0;

        public bool IsMissing => (Status & DataSampleStatus.Missing) != 0;

        public bool IsNotMissing() => !IsMissing;

        public bool IsValidAndNotMissing() => IsValid && !IsMissing;

        public DataSample<T> DuplicateWithTime(DateTime time) => new DataSample<T>(time, Value, Status, Quality);
    }

    public static class DataSampleHelper
    {
        public static DataSample<T> CreateRaw<T>(DateTime time, T value, bool isValid = true, DataSampleQuality quality = DataSampleQuality.Good)
        {
            return new DataSample<T>(time, value, isValid ? DataSampleStatus.Valid : DataSampleStatus.None, quality);
        }
    }

    public class Forecast
    {
        public Forecast(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; }
    }

    public class ForecastDataSample<T> : DataSample<T>
    {
        public ForecastDataSample(Forecast forecast, DataSample<T> dataSample)
            : base(dataSample.Time, dataSample.Value, dataSample.Status, dataSample.Quality)
        {
            Forecast = forecast;
        }

        public Forecast Forecast { get; }
    }

    public class ForecastDataSamples<T>
    {
        public ForecastDataSamples(Forecast forecast, IEnumerable<DataSample<T>> dataSamples)
        {
            Forecast = forecast;
            DataSamples = dataSamples.ToList();
        }

        public Forecast Forecast { get; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; }
    }

    public interface ITimeSeriesDataSamples
    {
        TimeSeriesBase TimeSeries { get; }

        IReadOnlyCollection<object> DataSamples { get; }
    }

    public class TimeSeriesDataSamples<T> : ITimeSeriesDataSamples
    {
        public TimeSeriesDataSamples(TimeSeriesBase<T> timeSeries, IEnumerable<DataSample<T>> dataSamples)
        {
            TimeSeries = timeSeries;
            DataSamples = dataSamples.ToList();
        }

        public TimeSeriesBase<T> TimeSeries { get; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; }

        TimeSeriesBase ITimeSeriesDataSamples.TimeSeries => TimeSeries;

        IReadOnlyCollection<object> ITimeSeriesDataSamples.DataSamples => DataSamples;
    }

    public class TimeSeriesForecastDataSamples<T>
    {
        public TimeSeriesForecastDataSamples(TimeSeriesBase<T> timeSeries, Forecast forecast, IEnumerable<DataSample<T>> dataSamples)
        {
            TimeSeries = timeSeries;
            Forecast = forecast;
            DataSamples = dataSamples.ToList();
        }

        public TimeSeriesBase<T> TimeSeries { get; }

        public Forecast Forecast { get; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; }
    }

    public class TimeSeriesForecasts
    {
        public TimeSeriesForecasts(ITimeSeries timeSeries, IEnumerable<Forecast> forecasts)
        {
            TimeSeries = timeSeries;
            Forecasts = forecasts.ToList();
        }

        public ITimeSeries TimeSeries { get; }

        public IReadOnlyList<Forecast> Forecasts { get; }
    }

    public class TimeSeriesObservedAndForecastDataSamples<T>
    {
        public TimeSeriesBase<T> TimeSeries { get; set; }

        public IReadOnlyList<DataSample<T>> ObservedDataSamples { get; set; }

        public ForecastDataSamples<T> ForecastDataSamples { get; set; }
    }

    public class DataSamplesWithColumnId<T>
    {
        public int ColumnId { get; set; }

        public IReadOnlyList<DataSample<T>> DataSamples { get; set; }
    }

    public class TimeContext
    {
        public DateTime QueryTime { get; set; }

        public bool UseMostRecentValues { get; set; }
    }
}
