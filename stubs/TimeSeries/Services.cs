// Stand-in for the Em2s/Influx time series services: data access on a series in the current data container
// (the simulation of InfluxAsyncQueryOptions, else the default container), the time series manager, forecast
// deletion, the future fallback services, the offline simulation provider context and the repository configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData.Sql;
using FendaVia.Em2s.TimeSeries.Sql;
using FendaVia.Influx.TimeSeries;
using Microsoft.Extensions.Options;

namespace FendaVia.Em2s.TimeSeries
{
    public static class TimeSeriesExtensions
    {
        public static Task<IReadOnlyList<DataSample<T>>> GetDataSamplesAsync<T>(this TimeSeriesBase<T> timeSeries, IntervalTimeSeriesQuery query, TimeSeriesDataContainer dataContainer = null)
        {
            IReadOnlyList<DataSample<T>> samples = ReadSamples(timeSeries, query, dataContainer);
            return Task.FromResult(samples);
        }

        public static DataSample<T>[] GetDataSamples<T>(this TimeSeriesBase<T> timeSeries, IntervalTimeSeriesQuery query)
        {
            return ReadSamples(timeSeries, query, null).ToArray();
        }

        public static Task<DataSample<T>> GetDataSampleAsync<T>(this TimeSeriesBase<T> timeSeries, InstantTimeSeriesQuery query)
        {
            return Task.FromResult(ReadSamples(timeSeries, query, null).FirstOrDefault());
        }

        public static Task<IReadOnlyList<Forecast>> GetForecastsAsync<T>(this TimeSeriesBase<T> timeSeries, ForecastIntervalQuery query)
        {
            IReadOnlyList<Forecast> forecasts = TimeSeriesStore.ReadForecasts(null, TimeSeriesStore.CurrentContainer().Id, timeSeries.Id, query.StartTime, query.EndTime);
            return Task.FromResult(forecasts);
        }

        public static Task<ForecastDataSamples<T>> GetForecastDataSamplesAsync<T>(this TimeSeriesBase<T> timeSeries, TimeSeriesForecastDataIntervalQuery query)
        {
            return Task.FromResult(TimeSeriesStore.ReadForecastSamples<T>(null, TimeSeriesStore.CurrentContainer().Id, timeSeries.Id, query));
        }

        public static Task SaveDataSamplesAsync<T>(this TimeSeriesBase<T> timeSeries, IReadOnlyList<DataSample<T>> dataSamples, TimeSeriesDataContainer dataContainer = null)
        {
            TimeSeriesStore.SaveSamples(null, (dataContainer ?? TimeSeriesStore.CurrentContainer()).Id, timeSeries.Id, null, dataSamples);
            return Task.CompletedTask;
        }

        public static Task<TimeSeriesDataSamplesDeletionResult> DeleteDataSamplesAsync(this TimeSeriesBase timeSeries, DataSamplesDeletionCriteria criteria, TimeSeriesDataContainer dataContainer = null)
        {
            var count = TimeSeriesStore.DeleteSamples(null, (dataContainer ?? TimeSeriesStore.CurrentContainer()).Id, timeSeries.Id, criteria.Start, criteria.End);
            return Task.FromResult(new TimeSeriesDataSamplesDeletionResult(timeSeries, count));
        }

        private static List<DataSample<T>> ReadSamples<T>(TimeSeriesBase<T> timeSeries, TimeSeriesQueryBase query, TimeSeriesDataContainer dataContainer)
        {
            return TimeSeriesStore.ReadSamples<T>(null, (dataContainer ?? TimeSeriesStore.CurrentContainer()).Id, timeSeries.Id, query);
        }
    }

    public interface ITimeSeriesManager
    {
        Task<DataSample<T>> GetDataSampleAsync<T>(TimeSeriesBase<T> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default);
    }

    public enum TimeSeriesSimulationOption
    {
        GetValuesUsingAsyncMethod = 0,
        GetValuesIndependentlyFromValidity = 1,
        GetAlwaysSimulatedValues = 2
    }

    public class TimeSeriesOfflineSimulationProviderOptions
    {
        private readonly IReadOnlyDictionary<Guid, TimeSeriesSimulationOption> seriesOptions;

        public TimeSeriesOfflineSimulationProviderOptions(IReadOnlyDictionary<Guid, TimeSeriesSimulationOption> seriesOptions)
        {
            this.seriesOptions = seriesOptions;
        }

        public TimeSeriesSimulationOption GetTimeSeriesOption(Guid timeSeriesId)
        {
            return seriesOptions.TryGetValue(timeSeriesId, out var option) ? option : TimeSeriesSimulationOption.GetValuesUsingAsyncMethod;
        }
    }

    public static class TimeSeriesOfflineSimulationContext
    {
        public static ITimeSeriesOfflineSimulationProvider Provider { get; private set; }

        public static void SetOfflineSimulationOptions(ITimeSeriesOfflineSimulationProvider provider)
        {
            Provider = provider;
        }

        public static void ClearOfflineSimulationOptions()
        {
            Provider = null;
        }
    }
}

namespace FendaVia.Influx.TimeSeries
{
    public interface ITimeSeriesOfflineSimulationProvider
    {
        void SetSimulationTime(DateTime time);

        Task<DataSample<T>[]> GetDataSamplesUsingValidityAsync<T>(TimeSeriesBase<T> timeSeries, DateTime startTime, DateTime endTime, bool includePrevious, bool? isValid, TimeSeriesExtensionQueryFlags options, DateTime? snapshotTime);

        Task<DataSample<T>[]> GetBestDataSamplesUsingValidityAsync<T>(TimeSeriesBase<T> timeSeries, DateTime startTime, DateTime endTime, bool includePrevious, bool loadMultipleForecasts, TimeSpan maximumLookupPeriod, bool? isValid, TimeSeriesExtensionQueryFlags options, DateTime? snapshotTime);

        Task<DataSample<T>[]> GetLastForecastDataSamplesUsingValidityAsync<T>(TimeSeriesBase<T> timeSeries, DateTime startTime, DateTime endTime, DateTime forecastTime, bool? isValid, TimeSeriesExtensionQueryFlags options, DateTime? snapshotTime);
    }

    public interface IModelFutureFallbackTimeSeriesService
    {
        Task<DataSample<double>> GetDataSampleAsync(TimeSeriesBase<double> modeledTimeSeries, DateTime time, CancellationToken cancellationToken = default);
    }
}

namespace FendaVia.Influx.TimeSeries.Forecast
{
    public abstract class ModelFutureFallbackTimeSeriesServiceBase
    {
        // The sample of the last forecast issued up to the given time that is valid at that time.
        protected async Task<DataSample<double>> GetLastForecastDataSampleAsync(TimeSeriesBase<double> timeSeries, DateTime time, CancellationToken cancellationToken = default)
        {
            var forecasts = await timeSeries.GetForecastsAsync(new ForecastIntervalQuery(DateTimeHelper.UtcMinValueInSeconds, time)).ConfigureAwait(false);
            if (forecasts.Count == 0)
                return null;
            var query = new TimeSeriesForecastDataIntervalQuery(forecasts[forecasts.Count - 1].Time, new IntervalTimeSeriesQuery(DateTimeHelper.UtcMinValueInSeconds, time) { IsValid = true, IsMissing = false });
            var samples = await timeSeries.GetForecastDataSamplesAsync(query).ConfigureAwait(false);
            return samples?.DataSamples.LastOrDefault();
        }
    }

    public class FutureFallbackTimeSeriesService : ModelFutureFallbackTimeSeriesServiceBase, IModelFutureFallbackTimeSeriesService
    {
        public async Task<DataSample<double>> GetDataSampleAsync(TimeSeriesBase<double> modeledTimeSeries, DateTime time, CancellationToken cancellationToken = default)
        {
            if (time > DateTime.UtcNow)
                return await GetLastForecastDataSampleAsync(modeledTimeSeries, time, cancellationToken).ConfigureAwait(false);
            return await modeledTimeSeries.GetDataSampleAsync(new InstantTimeSeriesQuery(time) { IsValid = true, IsMissing = false }).ConfigureAwait(false);
        }
    }
}

namespace FendaVia.Em2s.TimeSeries.Sql
{
    public interface IInfluxForecastsSqlRepository
    {
        Task DeleteForecastsAsync(ForecastDeletionCriteria criteria, ITimeSeries timeSeries, IReadOnlyList<int> dataContainerIds, CancellationToken cancellationToken = default);
    }

    public interface IInfluxForecastsSqlRepositoryFactory
    {
        IInfluxForecastsSqlRepository DoubleForecastsSqlRepository { get; }

        IInfluxForecastsSqlRepository BinaryForecastsSqlRepository { get; }
    }
}

namespace FendaVia.Influx.Sql
{
    public class InfluxForecastsSqlRepositoryFactory : IInfluxForecastsSqlRepositoryFactory
    {
        public InfluxForecastsSqlRepositoryFactory(IOptions<SqlTimeSeriesForecastDataRepositoryManagerOptions> options)
        {
            DoubleForecastsSqlRepository = new InfluxForecastsSqlRepository(options.Value.ConnectionString);
            BinaryForecastsSqlRepository = new InfluxForecastsSqlRepository(options.Value.ConnectionString);
        }

        public IInfluxForecastsSqlRepository DoubleForecastsSqlRepository { get; }

        public IInfluxForecastsSqlRepository BinaryForecastsSqlRepository { get; }

        // Scalar (Value) and binary (Data) forecasts share the ForecastDataSample table.
        private sealed class InfluxForecastsSqlRepository : IInfluxForecastsSqlRepository
        {
            private readonly string connectionString;

            public InfluxForecastsSqlRepository(string connectionString)
            {
                this.connectionString = connectionString;
            }

            public Task DeleteForecastsAsync(ForecastDeletionCriteria criteria, ITimeSeries timeSeries, IReadOnlyList<int> dataContainerIds, CancellationToken cancellationToken = default)
            {
                TimeSeriesStore.DeleteForecasts(connectionString, dataContainerIds, timeSeries.Id, criteria.DeletionTime);
                return Task.CompletedTask;
            }
        }
    }
}

namespace FendaVia.Em2s.Runtime.Configuration
{
    // The runtime's time series repositories (observed, forecasts, data containers) all use the one store's database.
    public static class TimeSeriesRepositoryOptionsBuilderExtensions
    {
        private static TBuilder Use<TBuilder>(TBuilder builder, string connectionString)
        {
            TimeSeriesStore.ConnectionString = connectionString ?? TimeSeriesStore.ConnectionString;
            return builder;
        }

        public static TimeSeriesRepositoryOptionsBuilder UseInfluxSqlTimeSeriesRepositoryManager(this TimeSeriesRepositoryOptionsBuilder builder, Action<SqlTimeSeriesRepositoryManagerOptions> configure)
        {
            var options = new SqlTimeSeriesRepositoryManagerOptions();
            configure(options);
            return Use(builder, options.ConnectionString);
        }

        public static TimeSeriesRepositoryOptionsBuilder UseSqlTimeSeriesDataContainerRepository(this TimeSeriesRepositoryOptionsBuilder builder, Action<SqlTimeSeriesDataContainerRepositoryOptions> configure)
        {
            var options = new SqlTimeSeriesDataContainerRepositoryOptions();
            configure(options);
            return Use(builder, options.ConnectionString);
        }

        public static ForecastTimeSeriesRepositoryOptionsBuilder UseInfluxTimeSeriesForecastDataRepositoryManager(this ForecastTimeSeriesRepositoryOptionsBuilder builder, Action<SqlTimeSeriesForecastDataRepositoryManagerOptions> configure)
        {
            var options = new SqlTimeSeriesForecastDataRepositoryManagerOptions();
            configure(options);
            return Use(builder, options.ConnectionString);
        }

        public static ForecastTimeSeriesRepositoryOptionsBuilder UseSqlTimeSeriesDataContainerRepository(this ForecastTimeSeriesRepositoryOptionsBuilder builder, Action<SqlTimeSeriesDataContainerRepositoryOptions> configure)
        {
            var options = new SqlTimeSeriesDataContainerRepositoryOptions();
            configure(options);
            return Use(builder, options.ConnectionString);
        }
    }
}

namespace FendaVia.Em2s.TimeSeries.EM2S
{
    public class TimeSeriesManager : ITimeSeriesManager
    {
        public Task<DataSample<T>> GetDataSampleAsync<T>(TimeSeriesBase<T> timeSeries, InstantTimeSeriesQuery query, CancellationToken cancellationToken = default)
        {
            return timeSeries.GetDataSampleAsync(query);
        }
    }
}
