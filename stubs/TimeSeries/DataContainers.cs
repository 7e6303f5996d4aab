// Stand-in for the Em2s time series data containers (named partitions of samples, one per simulation) and their SQL repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.TimeSeries.Sql;
using Microsoft.Extensions.Options;

namespace FendaVia.Em2s.TimeSeries
{
    public interface ITimeSeriesDataContainerInfo
    {
        int? Id { get; }

        string Name { get; }
    }

    public class TimeSeriesDataContainer
    {
        public TimeSeriesDataContainer(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }
    }

    public class TimeSeriesDataContainerCriteria
    {
        public string Name { get; set; }

        public bool? IsDefault { get; set; }
    }

    public interface ITimeSeriesDataContainerRepository
    {
        Task<IReadOnlyList<ITimeSeriesDataContainerInfo>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default);

        Task<TimeSeriesDataContainer> GetOrCreateAsync(string name, CancellationToken cancellationToken = default);
    }

    public interface ITimeSeriesDataContainerManager
    {
        Task<TimeSeriesDataContainer> GetAsync(string name, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<TimeSeriesDataContainer>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default);
    }

    public class TimeSeriesDataContainerManager : ITimeSeriesDataContainerManager
    {
        private readonly ITimeSeriesDataContainerRepository repository;

        public TimeSeriesDataContainerManager(ITimeSeriesDataContainerRepository repository)
        {
            this.repository = repository;
        }

        public Task<TimeSeriesDataContainer> GetAsync(string name, CancellationToken cancellationToken = default)
        {
            return repository.GetOrCreateAsync(name, cancellationToken);
        }

        public async Task<IReadOnlyList<TimeSeriesDataContainer>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default)
        {
            var found = await repository.FindAsync(criteria, cancellationToken).ConfigureAwait(false);
            return found.Select(c => new TimeSeriesDataContainer(c.Id.Value, c.Name)).ToList();
        }
    }

    public static class TimeSeriesDataContainerManagerExtensions
    {
        public static async Task<TimeSeriesDataContainer> GetDefaultAsync(this ITimeSeriesDataContainerManager manager, CancellationToken cancellationToken = default)
        {
            var found = await manager.FindAsync(new TimeSeriesDataContainerCriteria { IsDefault = true }, cancellationToken).ConfigureAwait(false);
            return found.FirstOrDefault();
        }
    }

    public interface IPurgeTimeSeriesRepository
    {
        void PurgeDataContainer(TimeSeriesDataContainer dataContainer, CancellationToken cancellationToken = default);
    }
}

namespace FendaVia.Em2s.TimeSeries.Sql
{
    public class SqlTimeSeriesDataContainerRepositoryOptions
    {
        public string ConnectionString { get; set; }
    }

    public class SqlTimeSeriesDataContainerRepository : ITimeSeriesDataContainerRepository
    {
        private readonly string connectionString;

        public SqlTimeSeriesDataContainerRepository(IOptions<SqlTimeSeriesDataContainerRepositoryOptions> options)
        {
            connectionString = options.Value.ConnectionString;
        }

        public Task<IReadOnlyList<ITimeSeriesDataContainerInfo>> FindAsync(TimeSeriesDataContainerCriteria criteria, CancellationToken cancellationToken = default)
        {
            IReadOnlyList<ITimeSeriesDataContainerInfo> found = TimeSeriesStore.FindContainers(connectionString, criteria.Name, criteria.IsDefault)
                .Select(c => new DataContainerInfo(c.Id, c.Name)).ToList();
            return Task.FromResult(found);
        }

        public Task<TimeSeriesDataContainer> GetOrCreateAsync(string name, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(TimeSeriesStore.GetOrCreateContainer(connectionString, name));
        }

        private sealed record DataContainerInfo(int? Id, string Name) : ITimeSeriesDataContainerInfo;
    }
}

namespace FendaVia.Influx.TimeSeries.DataContainer
{
    using FendaVia.Em2s.TimeSeries;
    using FendaVia.Em2s.TimeSeries.Sql;

    public class SqlPurgeTimeSeriesRepository : IPurgeTimeSeriesRepository
    {
        private readonly string connectionString;

        public SqlPurgeTimeSeriesRepository(IOptions<SqlTimeSeriesDataContainerRepositoryOptions> options)
        {
            connectionString = options.Value.ConnectionString;
        }

        public void PurgeDataContainer(TimeSeriesDataContainer dataContainer, CancellationToken cancellationToken = default)
        {
            TimeSeriesStore.PurgeContainer(connectionString, dataContainer.Id);
        }
    }
}
