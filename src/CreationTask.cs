/*
 * Builds a new offline simulation from its template. It loads the configuration entities for the
 * simulation's configuration version and finds the template among them. It then copies scalar and
 * then spatial time series from the online simulation into the new one, and runs a computation
 * that defines hydraulic dependencies. Only after that is the simulation marked initialized and
 * saved, and a worksite data container is created over the same window the copies used.
 * Cancellation is checked between stages, and progress end is reported in a finally block whether
 * the stages succeed or fail.
 */
using FendaVia.Influx.OfflineSimulation.Sql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Cancellable task that owns the creation sequence; each private method below is one stage,
    /// called in a fixed order from Execute.
    /// </summary>
    public class CreationTask : OfflineSimulationTask
    {
        public CreationTask(OfflineSimulation simulation) : base(simulation)
        {
        }

        public override string Name => OfflineSimulationResource.CreateSimulation;

        public override bool IsCancellable => true;

        public override void Execute(OfflineSimulationTaskContext context)
        {
            // This check sits before the try block, so a missing template id throws without
            // reporting progress end.
            if (Simulation.SimulationTemplateId == null)
            {
                throw new InvalidOperationException(OfflineSimulationResource.TemplateRequired);
            }

            try
            {
                context.Logger.LogInformation("Creating the simulation {simulation} from {start} to {end}", Simulation, Simulation.Start, Simulation.End);
                context.Progress.ReportOperation(OfflineSimulationResource.CreateSimulation);
                context.CancellationToken.ThrowIfCancellationRequested();

                // All three sub-tasks are created before any work starts. Scalar and spatial go to
                // CopyTimeSeries and computation goes to ComputeDependencies, and each stage ends
                // its own sub-task.
                TaskProgress scalarDuplicationTask = context.Progress.CreateSubTask("scalar");
                TaskProgress spatialDuplicationTask = context.Progress.CreateSubTask("spatial");
                TaskProgress computationTask = context.Progress.CreateSubTask("computation");

                // Load the entities
                Stopwatch stopwatch = Stopwatch.StartNew();
                var entities = LoadEntities(context);
                stopwatch.Stop();
                context.Logger.LogInformation("Entities loaded in {time} ms", stopwatch.ElapsedMilliseconds);

                // Throws if the loaded entities hold no template with the simulation's template
                // id. The template supplies the Initialization offset used by both the copy window
                // and the worksite container.
                SimulationTemplate simulationTemplate = this.GetSimulationTemplate(entities);
                context.CancellationToken.ThrowIfCancellationRequested();

                // Copy the time series
                CopyTimeSeries(context, entities, simulationTemplate, scalarDuplicationTask, spatialDuplicationTask);

                // Execute Computations to define hydraulic dependencies
                ComputeDependencies(context, computationTask);
                context.CancellationToken.ThrowIfCancellationRequested();

                // This is reached only after copy and computation have both returned. A
                // cancellation or exception before this point leaves IsInitialized unset in the
                // saved simulation.
                this.Simulation.IsInitialized = true;
                context.Repository.SaveSimulation(this.Simulation);
                context.Logger.LogInformation("Simulation {simulation} created", Simulation);
                context.CancellationToken.ThrowIfCancellationRequested();

                // Create the worksite data container
                var worksiteService = context.GetService<IEquipmentConstraintManager>();
                // This is the same start the copies use. For example, Start 06:00 with a 12 h
                // Initialization gives 18:00 the previous day, so the container covers the
                // historical period as well as the simulation itself.
                DateTime begin = this.Simulation.Start.Add(-simulationTemplate.Initialization);
                worksiteService.CreateWorksiteDataContainer(this.Simulation.Id, begin, this.Simulation.End);
                context.CancellationToken.ThrowIfCancellationRequested();
                context.Logger.LogInformation("Worksite data container for {simulation} created", Simulation);
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the progress consumer always
                // sees the task end.
                context.Progress.ReportEnd();
            }
        }

        /// <summary>
        /// Runs the computation on the new simulation using the first port of the configured TCP
        /// range. It ends the computation sub-task once Start returns.
        /// </summary>
        private void ComputeDependencies(OfflineSimulationTaskContext context, TaskProgress progress)
        {
            context.Progress.ReportOperation(OfflineSimulationResource.ComputingFormDependencies);
            InfluxSimulationComputationWrapper influxSimulationComputationWrapper = new InfluxSimulationComputationWrapper(context.Repository, context.SimulationManager, context.Logger);
            int tcpPort = context.OfflineApplicationSettings.TcpPortStartRange;
            OfflineSimulationComputationOption option = new OfflineSimulationComputationOption(this.Simulation, tcpPort);
            influxSimulationComputationWrapper.Start(option);
            progress.ReportEnd();
        }

        /// <summary>
        /// The source is the online simulation and the target is this simulation, both looked up at
        /// this simulation's configuration version. One duplication manager serves both the scalar
        /// pass and the spatial pass.
        /// </summary>
        private void CopyTimeSeries(OfflineSimulationTaskContext context, IEntityBase[] entities, SimulationTemplate simulationTemplate, TaskProgress scalarDuplicationTask, TaskProgress spatialDuplicationTask)
        {
            OfflineSimulation onlineSimulation = context.Repository.GetOnlineSimulation();
            context.CancellationToken.ThrowIfCancellationRequested();

            // SingleOrDefault throws if more than one simulation matches and returns null if none
            // matches. The ! only silences the compiler's null warning; it adds no check.
            var onlineOldSimulation = context.SimulationManager.Get(new SimulationCriteria() { SimulationId = onlineSimulation.Id, VersionId = this.Simulation.ConfigurationVersionId }).SingleOrDefault(simu => simu.Id == onlineSimulation.Id && simu.VersionId == this.Simulation.ConfigurationVersionId)!;
            var offlineNewSimulation = context.SimulationManager.Get(new SimulationCriteria() { SimulationId = this.Simulation.Id, VersionId = this.Simulation.ConfigurationVersionId }).SingleOrDefault(simu => simu.Id == this.Simulation.Id && simu.VersionId == this.Simulation.ConfigurationVersionId)!;

            var duplicationManager = new InfluxSimulationDuplicationManager(context.OfflineTimeseriesRepositoryFactories, onlineOldSimulation, offlineNewSimulation, true);

            context.Progress.ReportOperation(OfflineSimulationResource.SavingScalar);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Scalar samples are copied first, with the double converter and the scalar sub-task.
            Duplicate(context, entities, simulationTemplate, duplicationManager, new DataSampleDoubleConverter(), scalarDuplicationTask);
            stopwatch.Stop();
            context.Logger.LogInformation("Scalar samples copied in {time} ms", stopwatch.ElapsedMilliseconds);
            context.CancellationToken.ThrowIfCancellationRequested();

            // Restart sets the elapsed time back to zero, so the logged spatial time excludes the
            // scalar pass.
            stopwatch.Restart();
            context.Progress.ReportOperation(OfflineSimulationResource.SavingSpatial);
            Duplicate(context, entities, simulationTemplate, duplicationManager, new DataSampleSpatialFieldConverter(), spatialDuplicationTask);
            stopwatch.Stop();
            context.Logger.LogInformation("Spatial samples copied in {time} ms", stopwatch.ElapsedMilliseconds);
            context.CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Opens a configuration repository for this simulation's configuration version and returns
        /// the entities from one Get call with FlattenEmbedded set. The using block disposes the
        /// repository when the method returns.
        /// </summary>
        private IEntityBase[] LoadEntities(OfflineSimulationTaskContext context)
        {
            context.Logger.LogTrace("Loading entity store from configuration ");

            // Retrieve the entities from the configuration from online simulation configuration
            using (IConfigurationRepository configurationRepository = context.CreateConfigurationRepository(this.Simulation.ConfigurationVersionId))
            {
                return configurationRepository.Get(new ObjectCriteria
                {
                    FlattenEmbedded = true
                });
            }
        }

        /// <summary>
        /// Copies one sample type, chosen by converter, into the new simulation. The series are the
        /// template's series plus the extra series for the template's loops, and the window runs
        /// from Start minus Initialization to End. Forecast samples are always copied here, unlike
        /// DuplicationTask, where an option decides.
        /// </summary>
        private void Duplicate<T>(OfflineSimulationTaskContext context, IEntityBase[] entities, SimulationTemplate template, InfluxSimulationDuplicationManager manager, IDataSampleConverter<T> converter, TaskProgress progress)
        {
            // select all the entities that are provided by a manual task
            TimeSeriesBase<T>[] entitiesFromTemplate = OfflineSimulationExecutionHelper.GetOfflineSimulationTimeSeries<T>(entities, template!);

            context.Logger.LogInformation("Start duplicating {count} timeseries", entitiesFromTemplate.Length);

            // Compute the start of the historical period with Initialization
            TimeSpan durationBeforeStart = template!.Initialization;
            // Example: Start at 00:00 with a 2-day Initialization gives a window that opens two
            // days earlier.
            DateTime start = this.Simulation.Start.Add(-durationBeforeStart);

            // End!.Value throws InvalidOperationException if End has no value.
            var duplicationContext = new InfluxSimulationDuplicationContext<T>(start, this.Simulation.End!.Value, converter);

            // About creation copy forecast data
            duplicationContext.CopyForecastDataSamples = true;

            // Specific in creation task, the offline simulation have dynamic entities already defined as source of timeseries
            // They need to be in the context
            duplicationContext.Series.AddRange(entitiesFromTemplate);

            // Add extra entities, already provided by static or dynamic timeseries
            duplicationContext.Series.AddRange(OfflineSimulationExecutionHelper.GetAllExtraSeries<T>(context, this.Simulation, entities, template.Loops));

            // Blocks the calling thread until the asynchronous duplication finishes; the task's
            // cancellation token is passed through to it.
            AsyncHelper.RunSynchronously(() => manager.DuplicateAsync(duplicationContext, progress, context.CancellationToken));
        }

        /// <summary>
        /// Matches by id among the loaded SimulationTemplate entities. It throws with a formatted
        /// message when none matches, and SingleOrDefault also throws when more than one matches.
        /// </summary>
        private SimulationTemplate GetSimulationTemplate(IEntityBase[] entities)
        {
            var result = entities.OfType<SimulationTemplate>().SingleOrDefault(entity => entity.Id == this.Simulation.SimulationTemplateId);

            if (result == null)
            {
                throw new InvalidOperationException(StringHelper.FormatInvariantCulture(OfflineSimulationResource.TemplateNotFound, this.Simulation.SimulationTemplateId!.Value));
            }

            return result;
        }
    }
}
