/*
 * Keeps a bounded in-memory pool of simulations opened for visualization, each with its own
 * reverse proxy path and local port. Under the lock, Load rejects duplicates and pool overflow,
 * reads the simulation from the repository and reserves a proxy endpoint. It then builds the
 * instance with an offline application bound to the reserved port, adds it to the pool and queues
 * a load task. Unload and the listing use the same pool under the same lock. Unloading is queued
 * as a task that receives the pool list and the proxy service, and the listing reports only
 * simulations whose state is Loaded.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendaVia.Em2s;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <inheritdoc />
    public class VisualizationManager : IVisualizationManager
    {
        private readonly OfflineApplicationSettings settings;
        private readonly ILogger<VisualizationManager> logger;

        private readonly IOfflineSimulationRepository simulationRepository;
        private readonly IReverseProxyService reverseProxyService;
        private readonly IDataManagementTaskManager dataManagementTaskManager;

        private readonly object sync = new object(); // lockable object instance

        // pool interno dei simulatori (modificare solo se lockato con sync)
        private readonly List<SimulationInstance> instances = new List<SimulationInstance>();

        /// <summary>
        /// Costruttore per instanziare la classe <see cref="VisualizationManager"/>
        /// </summary>
        /// <param name="simulationRepository">repository simulazioni</param>
        public VisualizationManager(IOptions<OfflineApplicationSettings> settings,
            ILogger<VisualizationManager> logger, IOfflineSimulationRepository simulationRepository, IReverseProxyService reverseProxyService, IDataManagementTaskManager dataManagementTaskManager)
        {
            this.settings = settings.Value;
            this.logger = logger;
            this.simulationRepository = simulationRepository;
            this.reverseProxyService = reverseProxyService;
            this.dataManagementTaskManager = dataManagementTaskManager;
        }

        /// <inheritdoc />
        public void Load(int id)
        {
            lock (sync)
            {
                // Loading an id that is already pooled does nothing, whatever that instance's
                // state.
                if (instances.Any(i => i.Id == id))
                    return; // already loaded

                // The limit counts every pooled instance, not only Loaded ones: with a maximum of
                // 3 and three instances still loading, a fourth Load throws.
                if (instances.Count >= settings.MaximumLoadedSimulations)
                {
                    // in the meantime the client must unload the simulation to be able to load again
                    throw new ApplicationException(StringHelper.FormatCurrentCulture(
                        OfflineSimulationResource.MaxSimulationInMemoryReached,
                        settings.MaximumLoadedSimulations));
                }

                //Load simulation from the DB
                var offlineSimulation = this.simulationRepository.GetSimulation(id);

                //Reserve a TCP port to manage the incoming requests
                var endpointName = OfflineSimulationHelper.GetSimulationEndpointName(offlineSimulation.Id);
                //reverse proxy
                var reverseProxyOption = reverseProxyService.AddReverseProxyEndPoint(endpointName);

                logger.LogTrace("Added reverse proxy Url : /{Url}/ -> local:{Port} for simulation {Simulation}", reverseProxyOption.PublicEndpoint, reverseProxyOption.TcpPort, offlineSimulation);

                //Create the new object for the simulation list
                SimulationInstance simulationInstance = new SimulationInstance
                {
                    Simulation = offlineSimulation,
                    ReverseProxy = reverseProxyOption,
                    VisualizationSimulation = new VisualizationSimulation(offlineSimulation, reverseProxyOption.PublicEndpoint),
                    Em2sApplication = new OfflineEm2sApplication(new OfflineEm2sApplicationOptions(id,
                        reverseProxyOption.TcpPort, OfflineEm2sApplicationMode.Visualization, endpointName, offlineSimulation.End))
                };

                // The instance joins the pool before its task is queued, so a repeated Load for
                // the same id returns early even while loading is still pending.
                instances.Add(simulationInstance);

                // The actual loading runs in the queued task; Load returns as soon as the task is
                // queued.
                dataManagementTaskManager.AddTask(new LoadTask(simulationInstance));
            }
        }

        /// <inheritdoc />
        public void Unload(int id)
        {
            lock (sync)
            {
                // SingleOrDefault throws if two pool entries share the simulation id.
                var instance = instances.SingleOrDefault(e => e.Simulation.Id == id);

                // Unload is ignored for unknown ids and for instances not yet Loaded, such as one
                // still loading.
                if (instance != null && instance.VisualizationSimulation.State == VisualizationSimulationState.Loaded)
                {
                    // Task to unload
                    dataManagementTaskManager.AddTask(new UnloadTask(instance, instances, reverseProxyService));
                }
            }
        }

        /// <inheritdoc />
        public IEnumerable<VisualizationSimulation> GetLoadedSimulations()
        {
            lock (sync)
            {
                // Builds a new list under the lock, so callers can enumerate it after the lock is
                // released while the pool keeps changing.
                var loadedSimulations =
                    instances.Select(i => i.VisualizationSimulation).Where(s => s.State == VisualizationSimulationState.Loaded).ToList();
                return loadedSimulations;
            }
        }
    }
}
