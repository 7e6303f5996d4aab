// Stand-in for the Em2s general helpers used with time series (UTC second-rounded times, argument checks,
// read-only collections) and the naming of a simulation's data container.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Em2s
{
    public static class DateTimeHelper
    {
        public static DateTime UtcMinValueInSeconds { get; } = new DateTime(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime UtcMaxValueInSeconds { get; } = new DateTime(9999, 12, 31, 23, 59, 59, DateTimeKind.Utc);

        // In an offline Em2s application's requests, "now" is the simulation end.
        internal static readonly System.Threading.AsyncLocal<DateTime?> SimulatedNow = new System.Threading.AsyncLocal<DateTime?>();

        public static DateTime UtcNowInSeconds => RoundToSeconds(SimulatedNow.Value ?? DateTime.UtcNow);

        public static DateTime RoundToSeconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }

        public static DateTime Round(DateTime time, TimeSpan step)
        {
            if (step <= TimeSpan.Zero)
                return time;
            return new DateTime(time.Ticks - time.Ticks % step.Ticks, time.Kind);
        }
    }

    public static class ValidationHelper
    {
        public static T IsNotNull<T>(T value, string name = null)
        {
            if (value == null)
                throw new ArgumentNullException(name ?? typeof(T).Name);
            return value;
        }

        public static DateTime IsUtcDateTime(DateTime value, string name = null)
        {
            if (value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("A UTC date time is expected", name);
            return value;
        }

        public static DateTime HasNoMillisecond(DateTime value, string name = null)
        {
            if (value.Ticks % TimeSpan.TicksPerSecond != 0)
                throw new ArgumentException("A date time without milliseconds is expected", name);
            return value;
        }

        public static DateTime? IsUtcDateTime(DateTime? value, string name = null) => value.HasValue ? IsUtcDateTime(value.Value, name) : value;

        public static DateTime? HasNoMillisecond(DateTime? value, string name = null) => value.HasValue ? HasNoMillisecond(value.Value, name) : value;
    }

    public static class CollectionExtensions
    {
        public static IReadOnlyList<T> AsReadOnlyList<T>(this IEnumerable<T> source)
        {
            return source as IReadOnlyList<T> ?? source.ToList();
        }

        public static IReadOnlyList<T> ToReadOnlyCollection<T>(this IEnumerable<T> source)
        {
            return source.ToList().AsReadOnly();
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

namespace FendaVia.Em2s.TimeSeries
{
    public static class SimulationConfiguration
    {
        public static string GetDataContainerName(int simulationId) => "OfflineSimulation_" + simulationId;

        public static string GetConnectionString(int simulationId) => TimeSeriesStore.ConnectionString;
    }
}

namespace FendaVia.Influx.TimeSeries
{
    using FendaVia.Em2s.TimeSeries;

    public static class InfluxDataSampleHelper
    {
        public static DataSample<T> CreateRaw<T>(DateTime time, T value, bool isValid, DataSampleQuality quality)
        {
            return DataSampleHelper.CreateRaw(time, value, isValid, quality);
        }
    }

    public interface IManualDataSource
    {
    }
}
