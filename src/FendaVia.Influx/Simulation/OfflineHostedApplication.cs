/*
 * A hosted service that starts three background managers when the host starts and stops them when
 * it stops: simulation execution, data management and maintenance. It holds no state of its own
 * beyond the injected managers and only drives their Start and Stop calls. Starting logs before
 * each step and stopping follows the same order as starting, not the reverse.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.Simulation
{
    public class OfflineHostedApplication : IHostedService
    {
        private readonly ILogger<OfflineHostedApplication> logger;
        private readonly ISimulationExecutionTaskManager simulationExecutionTaskManager;
        private readonly IDataManagementTaskManager dataManagementTaskManager;
        private readonly MaintenanceBackgroundService maintenanceBackgroundService;


        public OfflineHostedApplication(
            ILogger<OfflineHostedApplication> logger,
            ISimulationExecutionTaskManager simulationExecutionTaskManager,
            IDataManagementTaskManager dataManagementTaskManager,
            MaintenanceBackgroundService maintenanceBackgroundService)
        {
            this.logger = logger;
            this.simulationExecutionTaskManager = simulationExecutionTaskManager;
            this.dataManagementTaskManager = dataManagementTaskManager;
            this.maintenanceBackgroundService = maintenanceBackgroundService;
        }

        /// <summary>
        /// Returns an already completed task, so the host treats startup as finished once each
        /// Start call returns. If one Start throws, the managers after it are never started.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Starting simulation execution manager...");
            simulationExecutionTaskManager.Start();
            logger.LogInformation("Starting data tasks manager...");
            dataManagementTaskManager.Start();

            logger.LogInformation("Starting maintenance tasks manager...");
            maintenanceBackgroundService.Start();

            logger.LogInformation("Tasks manager started.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The cancellation token is not passed on, so shutdown waits for each Stop call to return
        /// in turn.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            simulationExecutionTaskManager.Stop();
            dataManagementTaskManager.Stop();
            maintenanceBackgroundService.Stop();
            return Task.CompletedTask;
        }
    }
}
