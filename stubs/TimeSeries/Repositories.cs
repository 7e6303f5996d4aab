// Stand-in for the Em2s time series repositories (observed samples and forecasts per data container and series)
// and the Influx repository managers and factories that hand them out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.ForecastData;
using FendaVia.Em2s.TimeSeries.ForecastData.Sql;
using FendaVia.Em2s.TimeSeries.Sql;
using Microsoft.Extensions.Options;

namespace FendaVia.Em2s.TimeSeries
{
    public interface ITimeSeriesRepository<T>
    {
        Task<IReadOnlyList<TimeSeriesDataSamples<T>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, TimeSeriesQueryBase query, CancellationToken cancellationToken = default);

        Task SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesDataSamples<T>> dataSamples, CancellationToken cancellationToken = default);

        Task DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default);
    }

    public interface ITimeSeriesRepositoryManager
    {
        ITimeSeriesRepository<T> GetRepository<T>(ITimeSeries<T> timeSeries);
    }
}

namespace FendaVia.Em2s.TimeSeries.ForecastData
{
    public interface ITimeSeriesForecastDataRepository<T>
    {
        Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastsAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, ForecastIntervalQuery query, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TimeSeriesForecastDataSamples<T>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, TimeSeriesForecastDataIntervalQuery query, CancellationToken cancellationToken = default);

        Task SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesForecastDataSamples<T>> dataSamples, CancellationToken cancellationToken = default);
    }

    public interface ITimeSeriesForecastDataRepositoryManager
    {
        ITimeSeriesForecastDataRepository<T> GetRepository<T>(ITimeSeries<T> timeSeries);
    }
}

namespace FendaVia.Em2s.TimeSeries.Sql
{
    public class SqlTimeSeriesRepositoryManagerOptions
    {
        public string ConnectionString { get; set; }
    }

    public class SqlTimeSeriesRepository<T> : ITimeSeriesRepository<T>
    {
        private readonly string connectionString;

        public SqlTimeSeriesRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public Task<IReadOnlyList<TimeSeriesDataSamples<T>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, TimeSeriesQueryBase query, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<TimeSeriesDataSamples<T>> result = timeSeries
                .Select(series => new TimeSeriesDataSamples<T>((TimeSeriesBase<T>)series, TimeSeriesStore.ReadSamples<T>(connectionString, dataContainer.Id, series.Id, query)))
                .ToList();
            return Task.FromResult(result);
        }

        public Task SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesDataSamples<T>> dataSamples, CancellationToken cancellationToken = default)
        {
            foreach (var item in dataSamples)
                TimeSeriesStore.SaveSamples(connectionString, dataContainer.Id, item.TimeSeries.Id, null, item.DataSamples);
            return Task.CompletedTask;
        }

        public Task DeleteDataSamplesAsync(TimeSeriesDataContainer dataContainer, TimeSeriesDataSamplesDeletionCriteria criteria, TimeSeriesDataSamplesDeletionOptions options, CancellationToken cancellationToken = default)
        {
            foreach (var deletion in criteria.TimeSeries)
                TimeSeriesStore.DeleteSamples(connectionString, dataContainer.Id, deletion.TimeSeries.Id, deletion.Criteria.Start, deletion.Criteria.End);
            return Task.CompletedTask;
        }
    }
}

namespace FendaVia.Em2s.TimeSeries.ForecastData.Sql
{
    public class SqlTimeSeriesForecastDataRepositoryManagerOptions
    {
        public string ConnectionString { get; set; }
    }

    public class SqlTimeSeriesForecastDataRepository<T> : ITimeSeriesForecastDataRepository<T>
    {
        private readonly string connectionString;

        public SqlTimeSeriesForecastDataRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public Task<IReadOnlyList<TimeSeriesForecasts>> GetForecastsAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, ForecastIntervalQuery query, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<TimeSeriesForecasts> result = timeSeries
                .Select(series => new TimeSeriesForecasts(series, TimeSeriesStore.ReadForecasts(connectionString, dataContainer.Id, series.Id, query.StartTime, query.EndTime)))
                .ToList();
            return Task.FromResult(result);
        }

        public Task<IReadOnlyList<TimeSeriesForecastDataSamples<T>>> GetDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<ITimeSeries<T>> timeSeries, TimeSeriesForecastDataIntervalQuery query, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<TimeSeriesForecastDataSamples<T>> result = timeSeries
                .Select(series =>
                {
                    var samples = TimeSeriesStore.ReadForecastSamples<T>(connectionString, dataContainer.Id, series.Id, query);
                    return new TimeSeriesForecastDataSamples<T>((TimeSeriesBase<T>)series, samples?.Forecast, samples?.DataSamples ?? Array.Empty<DataSample<T>>());
                })
                .ToList();
            return Task.FromResult(result);
        }

        public Task SaveDataSamplesAsync(TimeSeriesDataContainer dataContainer, IReadOnlyList<TimeSeriesForecastDataSamples<T>> dataSamples, CancellationToken cancellationToken = default)
        {
            foreach (var item in dataSamples.Where(d => d.Forecast != null))
                TimeSeriesStore.SaveSamples(connectionString, dataContainer.Id, item.TimeSeries.Id, item.Forecast.Time, item.DataSamples);
            return Task.CompletedTask;
        }
    }
}

namespace FendaVia.Influx.TimeSeries
{
    public interface IInfluxTimeSeriesRepositoryFactory
    {
        ITimeSeriesRepository<T> CreateRepository<T>(string connectionString);

        ITimeSeriesForecastDataRepository<T> CreateForecastRepository<T>(string connectionString);
    }

    public class InfluxTimeSeriesRepositoryFactory : IInfluxTimeSeriesRepositoryFactory
    {
        public ITimeSeriesRepository<T> CreateRepository<T>(string connectionString) => new SqlTimeSeriesRepository<T>(connectionString);

        public ITimeSeriesForecastDataRepository<T> CreateForecastRepository<T>(string connectionString) => new SqlTimeSeriesForecastDataRepository<T>(connectionString);
    }

    public class InfluxTimeSeriesRepositoryManager : ITimeSeriesRepositoryManager
    {
        private readonly IInfluxTimeSeriesRepositoryFactory factory;
        private readonly string connectionString;

        public InfluxTimeSeriesRepositoryManager(IInfluxTimeSeriesRepositoryFactory factory, FendaVia.Em2s.ISiteApplicationInstance application, IOptions<SqlTimeSeriesRepositoryManagerOptions> options)
        {
            this.factory = factory;
            connectionString = options.Value.ConnectionString;
        }

        public ITimeSeriesRepository<T> GetRepository<T>(ITimeSeries<T> timeSeries) => factory.CreateRepository<T>(connectionString);
    }
}

namespace FendaVia.Em2sExtensions.TimeSeries
{
    using FendaVia.Influx.TimeSeries;

    public class InfluxForecastTimeSeriesRepositoryManager : ITimeSeriesForecastDataRepositoryManager
    {
        private readonly IInfluxTimeSeriesRepositoryFactory factory;
        private readonly string connectionString;

        public InfluxForecastTimeSeriesRepositoryManager(IInfluxTimeSeriesRepositoryFactory factory, FendaVia.Em2s.ISiteApplicationInstance application, IOptions<SqlTimeSeriesForecastDataRepositoryManagerOptions> options)
        {
            this.factory = factory;
            connectionString = options.Value.ConnectionString;
        }

        public ITimeSeriesForecastDataRepository<T> GetRepository<T>(ITimeSeries<T> timeSeries) => factory.CreateForecastRepository<T>(connectionString);
    }
}
