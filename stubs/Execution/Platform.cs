// Stand-in for the remaining Em2s/Influx execution services: configuration repositories of the execution, simulation
// templates of a version, worksite (equipment constraint) data containers, future time, and their registration.
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Sql;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FendaVia.Em2s.Execution
{
    public interface IExecutionRepositoriesFactory
    {
        IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version);
    }

    public class ExecutionRepositoriesFactory : IExecutionRepositoriesFactory
    {
        private readonly IConfigurationRepositoriesFactory factory;

        public ExecutionRepositoriesFactory(IConfigurationRepositoriesFactory factory)
        {
            this.factory = factory;
        }

        public IConfigurationRepository CreateConfigurationRepository(ConfigurationVersion version)
        {
            return factory.CreateConfigurationRepository(version);
        }
    }
}

namespace FendaVia.Influx
{
    public class SimulationTemplateCriteria
    {
        public SimulationTemplateCriteria(ConfigurationVersion version)
        {
            Version = version;
        }

        public ConfigurationVersion Version { get; }

        public List<Guid> Ids { get; } = new List<Guid>();
    }

    public class SimulationTemplateManager
    {
        private readonly IExecutionRepositoriesFactory factory;

        public SimulationTemplateManager(IExecutionRepositoriesFactory factory)
        {
            this.factory = factory;
        }

        public IEnumerable<SimulationTemplate> Get(SimulationTemplateCriteria criteria)
        {
            var objectCriteria = new ObjectCriteria { FlattenEmbedded = true };
            objectCriteria.Types.Add(typeof(SimulationTemplate));
            objectCriteria.ObjectIds.AddRange(criteria.Ids);
            using var repository = factory.CreateConfigurationRepository(criteria.Version);
            return repository.Get(objectCriteria).Cast<SimulationTemplate>().ToArray();
        }
    }
}

namespace FendaVia.Influx.EquipmentConstraint
{
    public interface IEquipmentConstraintManager
    {
        void CreateWorksiteDataContainer(int simulationId, DateTime startTime, DateTime? endTime);

        void CloneWorksiteDataContainer(int sourceSimulationId, int targetSimulationId);

        void DeleteWorksiteDataContainer(int simulationId);
    }

    // Worksite data containers of the simulations (WorksiteDataContainer table).
    public class EquipmentConstraintManager : IEquipmentConstraintManager
    {
        private readonly string connectionString;

        public EquipmentConstraintManager(IConfiguration configuration)
        {
            connectionString = ExecutionDatabase.GetConnectionString(configuration);
        }

        public void CreateWorksiteDataContainer(int simulationId, DateTime startTime, DateTime? endTime)
        {
            Execute("INSERT OR REPLACE INTO WorksiteDataContainer (SimulationId, StartTime, EndTime) VALUES ($simulation, $start, $end)",
                ("$simulation", simulationId), ("$start", TimeSeriesStore.FormatTime(startTime)), ("$end", endTime == null ? null : TimeSeriesStore.FormatTime(endTime.Value)));
        }

        public void CloneWorksiteDataContainer(int sourceSimulationId, int targetSimulationId)
        {
            Execute("INSERT OR REPLACE INTO WorksiteDataContainer (SimulationId, StartTime, EndTime) SELECT $target, StartTime, EndTime FROM WorksiteDataContainer WHERE SimulationId = $source",
                ("$source", sourceSimulationId), ("$target", targetSimulationId));
        }

        public void DeleteWorksiteDataContainer(int simulationId)
        {
            Execute("DELETE FROM WorksiteDataContainer WHERE SimulationId = $simulation", ("$simulation", simulationId));
        }

        private void Execute(string sql, params (string, object)[] parameters)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            SqliteDatabase.Execute(connection, sql, parameters);
        }
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IOfflineSimulationConfigurationManager
    {
        string GetOfflineSimulationUrl();
    }

    // The address of the offline simulation application: setting OfflineSimulationUrl, else the first of the server's urls.
    public class OfflineSimulationConfigurationManager : IOfflineSimulationConfigurationManager
    {
        private readonly IConfiguration configuration;

        public OfflineSimulationConfigurationManager(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string GetOfflineSimulationUrl()
        {
            return configuration["OfflineSimulationUrl"] ?? configuration["urls"]?.Split(';')[0];
        }
    }
}

namespace FendaVia.Influx.Utils.FutureTime
{
    public interface IFutureTimeService
    {
        bool IsFutureTime(DateTime dateTime);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ExecutionServiceCollectionExtensions
    {
        // The execution services of the platform; one entity store instance serves both store interfaces.
        public static IServiceCollection AddExecutionStandIn(this IServiceCollection services)
        {
            services.TryAddSingleton<ISimulationManager, SimulationManager>();
            services.TryAddSingleton<ExecutionEntityStore>();
            services.TryAddSingleton<IExecutionEntityStore>(provider => provider.GetRequiredService<ExecutionEntityStore>());
            services.TryAddSingleton<IEntityStore>(provider => provider.GetRequiredService<ExecutionEntityStore>());
            services.TryAddSingleton<InfluxContext>();
            services.TryAddSingleton<IInfluxContext>(provider => provider.GetRequiredService<InfluxContext>());
            services.TryAddSingleton<IExecutionManager, ExecutionManager>();
            services.TryAddSingleton<IComputeManager, ComputeManager>();
            services.TryAddSingleton<IComputeDispatcherFactory, ComputeDispatcherFactory>();
            services.TryAddSingleton<IModelExecutionRepository, ModelExecutionRepository>();
            services.TryAddSingleton<IExecutionRepositoriesFactory, ExecutionRepositoriesFactory>();
            services.TryAddSingleton<IEquipmentConstraintManager, EquipmentConstraintManager>();
            services.TryAddSingleton<IOfflineSimulationConfigurationManager, OfflineSimulationConfigurationManager>();
            services.TryAddSingleton<FendaVia.Em2s.Metadata.ModelMetadata>();
            services.TryAddSingleton<FendaVia.Em2s.Metadata.IModelMetadata>(provider => provider.GetRequiredService<FendaVia.Em2s.Metadata.ModelMetadata>());
            return services;
        }
    }
}
