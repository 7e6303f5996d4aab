/*
 * Copies an existing simulation, taken from the options, into this one. It loads both simulations,
 * duplicates scalar and then spatial series over the copy window, saves, and clones the source's
 * worksite data container. It then marks the simulation initialized and saves it again. The
 * template is optional: without one, every series of each type at this simulation's configuration
 * version is copied, starting at Start. With hydraulic-event options, the event is also added and
 * recorded as archived against the new simulation's id.
 */
using FendaVia.Influx.OfflineSimulation.Sql;
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
    public class DuplicationTask : OfflineSimulationTask
    {
        /// <summary>
        /// Holds the source simulation and the forecast-copy flag. A subtype of these options turns
        /// on the hydraulic-event steps at the end of Execute.
        /// </summary>
        private readonly DuplicationTaskOptions options;

        public DuplicationTask(OfflineSimulation simulation, DuplicationTaskOptions options) : base(simulation)
        {
            this.options = options;
        }

        public override string Name => OfflineSimulationResource.Duplication;
        public override bool IsCancellable => true;

        public override void Execute(OfflineSimulationTaskContext context)
        {
            TaskProgress scalarTask = context.Progress.CreateSubTask("scalar");
            TaskProgress spatialTask = context.Progress.CreateSubTask("spatial");

            context.Logger.LogTrace("Duplicating the simulation {simulation}", this.Simulation);

            // Configuration of the source simulation
            var sourceCriteria = new SimulationCriteria
            {
                SimulationId = options.Source.Id,
                VersionId = options.Source.ConfigurationVersionId
            };
            // First throws if no simulation matches the source id and version.
            var sourceSimulation = context.SimulationManager.Get(sourceCriteria).First();
            context.CancellationToken.ThrowIfCancellationRequested();

            // Configuration for the new simulation
            var newSimulationCriteria = new SimulationCriteria
            {
                SimulationId = this.Simulation.Id,
                VersionId = this.Simulation.ConfigurationVersionId
            };
            var offlineSimulation = context.SimulationManager.Get(newSimulationCriteria).First();
            // The source simulation is copied into the new one; both passes below share this
            // manager.
            var duplicationManager = new InfluxSimulationDuplicationManager(context.OfflineTimeseriesRepositoryFactories, sourceSimulation, offlineSimulation, true);

            context.Progress.ReportOperation(OfflineSimulationResource.SavingScalar);
            Duplicate(context, duplicationManager, context.SimulationManager, new DataSampleDoubleConverter(), scalarTask);
            context.CancellationToken.ThrowIfCancellationRequested();
            context.Progress.ReportOperation(OfflineSimulationResource.SavingSpatial);
            Duplicate(context, duplicationManager, context.SimulationManager, new DataSampleSpatialFieldConverter(), spatialTask);
            context.CancellationToken.ThrowIfCancellationRequested();

            // Saved once here after duplication, and again below once IsInitialized is set.
            context.Repository.SaveSimulation(this.Simulation);
            context.CancellationToken.ThrowIfCancellationRequested();

            context.Logger.LogTrace("Duplicating  {simulation} duplicated", this.Simulation);

            // Clone worksite data in another table
            var worksiteService = context.GetService<IEquipmentConstraintManager>();
            worksiteService.CloneWorksiteDataContainer(sourceSimulation.Id, Simulation.Id);
            context.Logger.LogTrace("Worksite data container for  {simulation} duplicated", this.Simulation);
            context.CancellationToken.ThrowIfCancellationRequested();

            // Reported only on this success path; no finally block wraps the steps above.
            context.Progress.ReportEnd();

            this.Simulation.IsInitialized = true;
            context.Repository.SaveSimulation(this.Simulation);
            context.CancellationToken.ThrowIfCancellationRequested();

            // Set after the last SaveSimulation call in this method, so no save in this method
            // writes it.
            if (options.Source.IsOnline)
            {
                this.Simulation.IsSimulated = true;
            }

            if (options is HydraulicEventDuplicationTaskOptions hydraulicEventOptions)
            {
                // The event is added first, then reported as archived under the new simulation's
                // id.
                hydraulicEventOptions.HydraulicEventService.AddHydraulicEvent(hydraulicEventOptions.HydraulicEvent);
                hydraulicEventOptions.HydraulicEventService.NotifyHydraulicEventArchived(hydraulicEventOptions.HydraulicEvent.Id, this.Simulation.Id);
            }
        }

        /// <summary>
        /// Loads every TimeSeriesBase&lt;T&gt; at the given configuration version. With a template,
        /// it keeps only series whose source references one of the template's connectors or is a
        /// manual data source, and drops series with no source. With no template, every series of
        /// type T is returned, including those with no source.
        /// </summary>
        internal TimeSeriesBase<T>[] GetSeriesToCopy<T>(OfflineSimulationTaskContext context, SimulationTemplate? template, int versionId)
        {
            using (IConfigurationRepository configurationRepository = context.CreateConfigurationRepository(versionId))
            {
                var entities = configurationRepository.Get(new ObjectCriteria { FlattenEmbedded = true });

                var copiedEntities = entities.OfType<TimeSeriesBase<T>>().ToArray();

                // We need to filter, according to the template of the simulation
                if (template != null)
                {
                    // Only connector ids that also match an InfluxDataConnector entity in the same
                    // version count for the filter.
                    Guid[] templateConnectorIds = template.Connectors.Select(e => e.Id).ToArray();
                    var templateConnectors = entities.OfType<InfluxDataConnector>().Where(c => templateConnectorIds.Contains(c.Id)).ToArray();

                    copiedEntities = copiedEntities.Where(e => e.Source != null &&
                                                      (HasRequiredConnector(e.Source, templateConnectors) || e.Source is Influx.TimeSeries.IManualDataSource)).ToArray();
                }

                return copiedEntities;
            }
        }

        /// <summary>
        /// Looks up a property named DataConnectorReference by reflection, public or non-public. It
        /// returns false when the source's type has no such property or its value is not an
        /// IEntityReference; otherwise it matches the reference id against the connectors.
        /// </summary>
        private static bool HasRequiredConnector<T>(TimeSeriesSource<T> source, InfluxDataConnector[] connectors)
        {
            PropertyInfo? property = source.GetType().GetProperty("DataConnectorReference", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (property == null)
            {
                return false;
            }

            var dataConnectorReference = property.GetValue(source) as IEntityReference;

            if (dataConnectorReference == null)
            {
                return false;
            }

            return connectors.Any(connector => connector.Id == dataConnectorReference.Id);
        }

        /// <summary>
        /// The window start defaults to Simulation.Start and is moved back by the template's
        /// Initialization only when a template id is set. The forecast flag comes from the options.
        /// </summary>
        private void Duplicate<T>(OfflineSimulationTaskContext context,
            InfluxSimulationDuplicationManager manager,
            ISimulationManager simulationManager,
            IDataSampleConverter<T> converter,
            TaskProgress progress)
        {
            DateTime start = Simulation.Start;
            SimulationTemplate? simulationTemplate = null;
            
            if (Simulation.SimulationTemplateId != null)
            {
                // The template is looked up through the online configuration version id, not this
                // simulation's version.
                simulationTemplate = context.Repository.GetSimulationTemplateUsingOnlineConfigurationVersionId(simulationManager, Simulation.SimulationTemplateId.Value);

                // Compute the start of the historical period with Initialization
                TimeSpan durationBeforeStart = simulationTemplate.Initialization;
                start = this.Simulation.Start.Add(-durationBeforeStart);
            }

            TimeSeriesBase<T>[] series = GetSeriesToCopy<T>(context, simulationTemplate, Simulation.ConfigurationVersionId);
            var duplicationContext = new InfluxSimulationDuplicationContext<T>(
                start,
                this.Simulation.End!.Value,
                converter);

            duplicationContext.CopyForecastDataSamples = options.CopyForecastDataSamples;
            duplicationContext.Series.AddRange(series);

            // Blocks until the asynchronous duplication completes; the cancellation token is
            // forwarded to it.
            AsyncHelper.RunSynchronously(() => manager.DuplicateAsync(duplicationContext, progress, context.CancellationToken));
        }
    }
}
