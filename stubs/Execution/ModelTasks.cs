// Stand-in for the Influx model tasks run by offline simulations: task execution contexts, the models (run configurations,
// the rainfall model: their output series get the sum of their input series over the executed period) and the model execution history.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Sql;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.Execution
{
    public interface ITaskTrigger
    {
    }

    public interface ITaskExecutionContext
    {
        IExecutionEntityStore EntityStore { get; }

        CancellationToken CancellationToken { get; }

        FendaVia.Em2s.IServiceProvider ServiceProvider { get; }

        IModelExecutionRepository ModelExecutionRepository { get; }

        IComputeDispatcherFactory ComputeDispatcherFactory { get; }

        object Parameters { get; }

        bool IsStartupTask { get; }

        bool IsUserCancelled { get; }
    }

    public interface IInfluxTaskExecutionContext : ITaskExecutionContext
    {
        InfluxExecutionSimulation Simulation { get; }

        ITaskTrigger[] Triggers { get; }

        DateTime CurrentTime { get; }

        bool SingleStepMode { get; }

        DateTime StartTime { get; }

        DateTime EndTime { get; }
    }

    public interface IOfflineSimulationExecutionContext : IInfluxTaskExecutionContext
    {
        DateTime InitializationStartTime { get; }

        TimeSpan TimeStep { get; }

        TaskProgress Progress { get; }
    }

    public interface IOfflineSimulationTask
    {
        void ExecuteOffline(IOfflineSimulationExecutionContext context);
    }

    public interface IOfflineDuplicationModel<T>
    {
        Guid Id { get; }

        IEnumerable<TimeSeriesBase<T>> GetExtraSeries(IConfigurationRepository repository, IModelMetadata modelMetadata);
    }

}

namespace FendaVia.Influx.Execution
{
    // A model: at each time of the executed period its output series get the sum of its input series' valid values.
    public abstract class ModelTask : EntityBase
    {
        public List<EntityReference<ScalarTimeSeries>> InputReferences { get; set; } = new List<EntityReference<ScalarTimeSeries>>();

        public List<EntityReference<ScalarTimeSeries>> OutputReferences { get; set; } = new List<EntityReference<ScalarTimeSeries>>();

        // Single step: the context's period; time step: the step ending at the current time (from the initialization start on the first step).
        // The inputs are read through the offline simulation provider when one is set (it applies the template's series options).
        protected void Run(IOfflineSimulationExecutionContext context)
        {
            var start = context.SingleStepMode ? context.StartTime
                : context.IsStartupTask ? context.InitializationStartTime : context.CurrentTime - context.TimeStep;
            var end = context.SingleStepMode ? context.EndTime : context.CurrentTime;
            var containerManager = context.ServiceProvider.TryGetService<ITimeSeriesDataContainerManager>();
            var container = AsyncHelper.RunSynchronously(() => containerManager.GetAsync(SimulationConfiguration.GetDataContainerName(context.Simulation.Id)));
            var provider = TimeSeriesOfflineSimulationContext.Provider;
            var sums = new SortedDictionary<DateTime, double>();
            foreach (var input in Resolve(context.EntityStore, InputReferences))
            {
                var samples = provider != null
                    ? AsyncHelper.RunSynchronously(() => provider.GetDataSamplesUsingValidityAsync(input, start, end, false, true, TimeSeriesExtensionQueryFlags.None, null))
                    : AsyncHelper.RunSynchronously(() => input.GetDataSamplesAsync(new IntervalTimeSeriesQuery(start, end) { IsValid = true }, container));
                foreach (var sample in samples.Where(s => s.IsNotMissing()))
                {
                    sums[sample.Time] = sums.GetValueOrDefault(sample.Time) + sample.Value;
                }
            }

            var results = sums.Select(s => new DataSample<double>(s.Key, s.Value)).ToList();
            foreach (var output in Resolve(context.EntityStore, OutputReferences))
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                AsyncHelper.RunSynchronously(() => output.SaveDataSamplesAsync(results, container));
            }

            context.ModelExecutionRepository.Add(Name, start, end);
            context.Progress.ReportEnd();
        }

        private static IReadOnlyList<ScalarTimeSeries> Resolve(IExecutionEntityStore store, IEnumerable<EntityReference<ScalarTimeSeries>> references)
        {
            return references.Where(r => r.Id != null).Select(r => store.GetEntity<ScalarTimeSeries>(r.Id.Value))
                .Where(s => s != null).ToList();
        }
    }
}

namespace FendaVia.Influx.Model.Hydraulic
{
    public class RunConfiguration : ModelTask, IOfflineDuplicationModel<double>
    {
        public IOfflineSimulationTask CreateAssociatedOfflineTask()
        {
            return new RunConfigurationTask(this);
        }

        // The run's inputs and outputs are copied with the simulation.
        public IEnumerable<TimeSeriesBase<double>> GetExtraSeries(IConfigurationRepository repository, IModelMetadata modelMetadata)
        {
            return InputReferences.Concat(OutputReferences)
                .Select(r => r.Id == null ? null : repository.Get<ScalarTimeSeries>(r.Id.Value))
                .Where(s => s != null);
        }

        private sealed class RunConfigurationTask : IOfflineSimulationTask
        {
            private readonly RunConfiguration configuration;

            public RunConfigurationTask(RunConfiguration configuration)
            {
                this.configuration = configuration;
            }

            public void ExecuteOffline(IOfflineSimulationExecutionContext context) => configuration.Run(context);
        }
    }
}

namespace FendaVia.Influx.Entities.Models
{
    // The rainfall model: an offline simulation task of its own.
    public class InfluxRainfallModel : ModelTask, IOfflineSimulationTask
    {
        public void ExecuteOffline(IOfflineSimulationExecutionContext context) => Run(context);
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IModelExecutionRepository
    {
        void Add(string taskName, DateTime startTime, DateTime endTime);

        void DeleteAllHistory();
    }

    // History of the model tasks executed for the loaded simulation (ModelExecution table).
    public class ModelExecutionRepository : IModelExecutionRepository
    {
        private readonly string connectionString;
        private readonly IInfluxContext context;

        public ModelExecutionRepository(IConfiguration configuration, IInfluxContext context)
        {
            connectionString = ExecutionDatabase.GetConnectionString(configuration);
            this.context = context;
        }

        public void Add(string taskName, DateTime startTime, DateTime endTime)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            SqliteDatabase.Execute(connection,
                "INSERT INTO ModelExecution (SimulationId, TaskName, StartTime, EndTime, ExecutedAt) VALUES ($simulation, $task, $start, $end, $at)",
                ("$simulation", SimulationId), ("$task", taskName), ("$start", TimeSeriesStore.FormatTime(startTime)),
                ("$end", TimeSeriesStore.FormatTime(endTime)), ("$at", TimeSeriesStore.FormatTime(DateTime.UtcNow)));
        }

        public void DeleteAllHistory()
        {
            using var connection = SqliteDatabase.Open(connectionString);
            SqliteDatabase.Execute(connection, "DELETE FROM ModelExecution WHERE SimulationId = $simulation", ("$simulation", SimulationId));
        }

        private int SimulationId => context.Simulation?.Id ?? throw new InvalidOperationException("No simulation is running.");
    }
}
