/*
 * Takes the place of the runtime's "apply latest closed version" step for an offline run. It loads
 * the simulation named by the options, but with the configuration version of the default
 * simulation, and then restarts execution. Lookups fail fast with not-found exceptions, in this
 * order: target simulation, default simulation, version. StartVersion stops any running execution,
 * loads a new Simulation built from the target's id and name and the chosen version id, and starts
 * execution again, logging the time each phase takes. No validation runs, and the shared empty
 * validation result is returned.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Runtime.Services;

namespace FendaVia.Influx.OfflineSimulation
{
    using Simulation = FendaVia.Em2s.Execution.Simulation;
    /// <summary>
    /// This implementation is target to be use in OfflineEm2sApplication.
    /// </summary>
    public class OfflineEm2sRuntimeVersionManager : IRuntimeVersionManager
    {
        private readonly OfflineEm2sApplicationOptions offlineEm2SApplicationOptions;
        private readonly ILogger<OfflineEm2sRuntimeVersionManager> logger;
        private readonly IExecutionManager executionManager;
        private readonly ISimulationManager simulationManager;
        private readonly IConfigurationVersionManager configurationVersionManager;
        
        /// <summary>
        /// Built once and returned from every call, with no object results and no errors.
        /// </summary>
        private static readonly ConfigurationVersionValidationResults EmptyValidationResult =
            new ConfigurationVersionValidationResults(Array.Empty<ObjectValidationResults>(), Array.Empty<ObjectValidationError>());

        public OfflineEm2sRuntimeVersionManager(OfflineEm2sApplicationOptions offlineEm2SApplicationOptions,
            ILogger<OfflineEm2sRuntimeVersionManager> logger, IExecutionManager executionManager, ISimulationManager simulationManager, IConfigurationVersionManager configurationVersionManager)
        {
            this.offlineEm2SApplicationOptions = offlineEm2SApplicationOptions;
            this.logger = logger;
            this.executionManager = executionManager;
            this.simulationManager = simulationManager;
            this.configurationVersionManager = configurationVersionManager;
        }

        /// <summary>
        /// The progress and user arguments are not used: StartVersion gets a progress object backed
        /// by the logger instead.
        /// </summary>
        public Task<ConfigurationVersionValidationResults> ApplyLatestClosedVersionAsync(IProgress progress = null, ConfigurationUser user = null)
        {
            // If the criteria match several simulations, only the first is used.
            var targetSimulation = simulationManager.Get(new SimulationCriteria { SimulationId = offlineEm2SApplicationOptions.SimulationId }).FirstOrDefault();
            if (targetSimulation == null)
            {
                throw new SimulationNotFoundException($"No simulation with id {offlineEm2SApplicationOptions.SimulationId}");
            }
            
            var operationalSimulation = simulationManager.GetDefault();
            if (operationalSimulation == null)
            {
                throw new SimulationNotFoundException($"No default simulation found");
            }
            
            // The version comes from the default simulation, not from the target, so the target
            // runs with the default simulation's configuration.
            var targetVersion = configurationVersionManager.Get(new ConfigurationVersionCriteria
                { VersionId = operationalSimulation.VersionId }).FirstOrDefault();
            if (targetVersion == null)
            {
                throw new ConfigurationVersionNotFoundException();
            }
            
            // All the work runs before the task is returned, so the exceptions above are thrown
            // directly to the caller rather than stored in a faulted task.
            return Task.FromResult(StartVersion(targetVersion, targetSimulation, new LoggerProgress(logger)));
        }

        private ConfigurationVersionValidationResults StartVersion(ConfigurationVersion version, Simulation simulation, IProgress progress)
        {
            logger.LogInformation("Starting version {VersionId} - {VersionName} ({VersionDescription})...", version.Id, version.Name, version.Description);

            Stopwatch stopwatch;

            // When nothing is running, the stop phase is skipped, so a first call times and logs
            // only the load and start phases.
            if (executionManager.IsStarted)
            {
                stopwatch = Stopwatch.StartNew();

                logger.LogInformation("Stopping execution...");
                executionManager.Stop();

                stopwatch.Stop();
                logger.LogInformation("Execution stopped in {DurationInMs} ms", stopwatch.ElapsedMilliseconds);
            }

            stopwatch = Stopwatch.StartNew();

            logger.LogInformation("Loading version {VersionId}...", version.Id);
            // A new Simulation pairs the target's id and name with the chosen version id, because
            // the stored target may refer to a different version.
            var targetSimulation = new Simulation(simulation.Id, version.Id, simulation.Name) ;
            executionManager.LoadSimulation(targetSimulation);
            stopwatch.Stop();

            logger.LogInformation("Version {VersionId} successfully loaded in {DurationInMs} ms", version.Id,
                stopwatch.ElapsedMilliseconds);


            stopwatch = Stopwatch.StartNew();

            logger.LogInformation("Starting execution...");
            executionManager.Start();

            stopwatch.Stop();
            logger.LogInformation("Execution started in {DurationInMs} ms", stopwatch.ElapsedMilliseconds);

            return EmptyValidationResult;
        }
    }
}
