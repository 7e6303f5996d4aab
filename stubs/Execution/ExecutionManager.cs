// Stand-in for the Em2s execution: the execution manager loads a simulation's configuration version into the
// entity store (entities + services of the host) and starts it; the Influx context holds the running simulation.
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Simulation;
using FendaVia.Influx.Execution;

namespace FendaVia.Em2s.Execution
{
    public interface IEntityStore : IServiceProvider
    {
        IReadOnlyCollection<IEntityBase> Entities { get; }

        T GetSingleton<T>();
    }

    public interface IExecutionManager
    {
        bool IsStarted { get; }

        IExecutionEntityStore Application { get; }

        void LoadSimulation(Simulation simulation);

        void Start();

        void Stop();
    }

    public class ExecutionEntityStore : IExecutionEntityStore
    {
        private readonly System.IServiceProvider services;
        private IEntityBase[] entities = Array.Empty<IEntityBase>();

        public ExecutionEntityStore(System.IServiceProvider services)
        {
            this.services = services;
        }

        public Simulation Simulation { get; private set; }

        public IReadOnlyCollection<IEntityBase> Entities => entities;

        public T GetSingleton<T>() => entities.OfType<T>().SingleOrDefault();

        public T GetEntity<T>(Guid id) where T : class, IEntityBase => entities.FirstOrDefault(e => e.Id == id) as T;

        public IEnumerable<T> GetEntities<T>() => entities.OfType<T>();

        public object TryGetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : services.GetService(serviceType);

        internal void Load(Simulation simulation, IEntityBase[] loaded)
        {
            entities = loaded;
            Simulation = simulation;
        }
    }

    public class ExecutionManager : IExecutionManager, ILoadedSimulation
    {
        private readonly ExecutionEntityStore store;
        private readonly InfluxContext context;
        private readonly ISimulationManager simulationManager;
        private readonly IConfigurationVersionManager configurationVersionManager;
        private readonly IExecutionRepositoriesFactory repositoriesFactory;

        public ExecutionManager(ExecutionEntityStore store, InfluxContext context, ISimulationManager simulationManager,
            IConfigurationVersionManager configurationVersionManager, IExecutionRepositoriesFactory repositoriesFactory)
        {
            this.store = store;
            this.context = context;
            this.simulationManager = simulationManager;
            this.configurationVersionManager = configurationVersionManager;
            this.repositoriesFactory = repositoriesFactory;
        }

        public bool IsStarted { get; private set; }

        public IExecutionEntityStore Application => store;

        public int? LoadedSimulationId => store.Simulation?.Id;

        public void LoadSimulation(Simulation simulation)
        {
            if (IsStarted)
            {
                throw new InvalidOperationException("The execution must be stopped before loading a simulation.");
            }

            var version = configurationVersionManager.Get(new ConfigurationVersionCriteria { VersionId = simulation.VersionId }).FirstOrDefault()
                ?? throw new InvalidOperationException($"The configuration version {simulation.VersionId} does not exist.");
            using (var repository = repositoriesFactory.CreateConfigurationRepository(version))
            {
                store.Load(simulation, repository.Get(new ObjectCriteria { FlattenEmbedded = true }));
            }

            var period = simulationManager.GetDefault()?.Id == simulation.Id
                ? null
                : store.TryGetService<IOfflineSimulationManager>()?.GetSimulationPeriod(simulation.Id);
            context.Simulation = period == null
                ? InfluxExecutionSimulation.CreateOnline(simulation)
                : InfluxExecutionSimulation.CreateOffline(simulation, period.Start.Value, period.End.Value);
        }

        public void Start()
        {
            if (store.Simulation == null)
            {
                throw new InvalidOperationException("No simulation is loaded.");
            }
            IsStarted = true;
        }

        public void Stop()
        {
            IsStarted = false;
        }
    }
}

namespace FendaVia.Influx.Execution
{
    using FendaVia.Em2s;
    using Simulation = FendaVia.Em2s.Execution.Simulation;

    public interface IExecutionEntityStore : FendaVia.Em2s.Execution.IEntityStore
    {
        T GetEntity<T>(Guid id) where T : class, IEntityBase;

        IEnumerable<T> GetEntities<T>();
    }

    public class InfluxExecutionSimulation : Simulation
    {
        private InfluxExecutionSimulation(Simulation simulation, bool isOnline, DateTime startTime, DateTime endTime)
            : base(simulation.Id, simulation.VersionId, simulation.Name)
        {
            IsOnline = isOnline;
            StartTime = startTime;
            EndTime = endTime;
        }

        public bool IsOnline { get; }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }

        public static InfluxExecutionSimulation CreateOffline(Simulation simulation, DateTime startTime, DateTime endTime)
        {
            return new InfluxExecutionSimulation(simulation, false, startTime, endTime);
        }

        // The online simulation runs from its start on, with no end.
        public static InfluxExecutionSimulation CreateOnline(Simulation simulation)
        {
            return new InfluxExecutionSimulation(simulation, true, DateTime.MinValue, DateTime.MaxValue);
        }
    }

    public interface IInfluxContext
    {
        Simulation Simulation { get; }
    }

    public class InfluxContext : IInfluxContext
    {
        public Simulation Simulation { get; internal set; }

        public void InitializesBeforeRun(InfluxExecutionSimulation simulation, object taskManager, IExecutionEntityStore application)
        {
            Simulation = simulation;
        }
    }
}
