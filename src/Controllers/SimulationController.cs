/*
 * Exposes HTTP endpoints under api/offline/sim for offline simulations: listing, reading,
 * creating, duplicating, archiving, editing, locking, deleting, running, cancelling and loading
 * for visualization. Nearly every action forwards its input straight to the offline simulation
 * service or repository. The controller itself does three things. It merges visualization URLs
 * from the visualization manager into simulations it returns. It rejects duplicate names with 409
 * before create and archive. It adds the configured day limit to the metrics result.
 */
using FendaVia.Influx.Client;
using FendaVia.Influx.OfflineSimulation;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities.HydraulicEvent;

namespace FendaVia.Influx.OfflineSimulation.Controllers
{
    /// <summary>
    /// The class has no ApiController attribute. Each body parameter therefore carries an explicit
    /// FromBody, and no automatic model-state 400 response is applied.
    /// </summary>
    [Route("api/offline/sim")]
    [ApiExplorerSettings(GroupName = nameof(InfluxOpenApiGroups.OfflineSimulation))]
    public class SimulationController : ControllerBase
    {
        private readonly IOfflineSimulationService offlineSimulationService;
        private readonly IOfflineSimulationRepository offlineSimulationRepository;
        private readonly ISimulationExecutionTaskManager simulationExecutionTaskManager;
        private readonly IDataManagementTaskManager dataManagementTaskManager;
        private readonly IVisualizationManager visualizationManager;
        private readonly OfflineApplicationSettings offlineApplicationSettings;

        public SimulationController(IOfflineSimulationService offlineSimulationService,
            IOfflineSimulationRepository offlineSimulationRepository,
            ISimulationExecutionTaskManager simulationExecutionTaskManager,
            IDataManagementTaskManager dataManagementTaskManager,
            IVisualizationManager visualizationManager,
            IOptions<OfflineApplicationSettings> offlineApplicationSettings)
        {
            this.offlineSimulationService = offlineSimulationService;
            this.offlineSimulationRepository = offlineSimulationRepository;
            this.simulationExecutionTaskManager = simulationExecutionTaskManager;
            this.dataManagementTaskManager = dataManagementTaskManager;
            this.visualizationManager = visualizationManager;
            // Options are read once, when the controller is constructed, and the settings object
            // is kept for the instance.
            this.offlineApplicationSettings = offlineApplicationSettings.Value;
        }

        [HttpGet]
        [Route("simulations")]
        public OfflineSimulationInfo[] GetSimulations([FromQuery] bool loadArchives = false)
        {
            // The list is turned into an array first, so the mapper below and the response work on
            // the same element objects.
            OfflineSimulationInfo[] simulations = offlineSimulationService.GetSimulations(loadArchives).ToArray();
            // The currently loaded visualizations are passed with the array, so any change the
            // mapper makes to the elements is returned to the caller.
            VisualizationUrlMapper.MapVisualizationUrl(simulations, visualizationManager.GetLoadedSimulations());
            return simulations;
        }

        [HttpGet]
        [Route("simulationIndicators")]
        public OfflineSimulationMetrics GetSimulationMetrics()
        {
            // The controller only pairs the service's simulated-day count with the configured
            // maximum. Comparing the two is left to the client.
            var simulatedDays = offlineSimulationService.GetSimulatedDaysAmount();
            return new OfflineSimulationMetrics
            {
                SimulatedDays = simulatedDays,
                MaximumSimulatedDays = offlineApplicationSettings.MaximumNumberOfDaysAuthorized
            };
        }

        [HttpGet]
        [Route("simulation")]
        public OfflineSimulation GetSimulation([FromQuery] int id)
        {
            OfflineSimulation offlineSimulation = offlineSimulationRepository.GetSimulation(id);
            // The first loaded visualization whose simulation Id matches is used. If none is
            // loaded, VisualizationUrl keeps whatever the repository returned.
            VisualizationSimulation visualization = visualizationManager.GetLoadedSimulations().FirstOrDefault(s => s.Simulation.Id == offlineSimulation.Id);
            if (visualization != null)
            {
                offlineSimulation.VisualizationUrl = visualization.Url;
            }
            return offlineSimulation;
        }

        [HttpPost]
        [Route("simulation")]
        public void SaveSimulation([FromBody] OfflineSimulation simulation)
        {
            offlineSimulationService.SaveSimulation(simulation);
        }

        [HttpPost]
        [Route("updateSimulationGeneral")]
        public void UpdateSimulationGeneral([FromBody] OfflineSimulationGeneral simulation)
        {
            offlineSimulationService.UpdateSimulationGeneral(simulation);
        }

        [HttpPost]
        [Route("updateSimulationRainfalls")]
        public void UpdateSimulationRainfalls([FromBody] OfflineSimulationRainfall simulation)
        {
            offlineSimulationService.UpdateSimulationRainfalls(simulation);
        }

        [HttpPost]
        [Route("unsimulateSimulation")]
        public void UnsimulateSimulation([FromBody] int simulationId)
        {
            offlineSimulationService.UnsimulateSimulation(simulationId);
        }

        [HttpGet]
        [Route("version")]
        public ConfigurationVersion[] Versions()
        {
            return offlineSimulationRepository.GetVersions().ToArray();
        }

        [HttpGet]
        [Route("creationInformation")]
        public InfluxSimulationCreationInformations GetCreationInformation([FromQuery] int versionId)
        {
            return offlineSimulationRepository.GetCreationInformations(versionId);
        }

        [HttpPost]
        [Route("create")]
        [ProducesResponseType(204)]
        [ProducesResponseType(409)]
        public IActionResult CreateSimulation([FromBody] SimulationCreationQuery query)
        {
            // Create and archive both use this name check and return the same conflict message, so
            // one name cannot be reused between a new simulation and an archive. With no clash the
            // action returns 204.
            if (offlineSimulationService.IsDuplicateSimulationName(query.Simulation.Name))
            {
                // The 409 body is a resource string, not a structured error.
                return Conflict(OfflineSimulationResource.DuplicateSimulationArchiveName);
            }

            offlineSimulationService.CreateSimulation(query);
            return NoContent();
        }

        [HttpPost]
        [Route("duplicate")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void Duplicate([FromBody] DuplicationQuery query)
        {
            offlineSimulationService.Duplicate(query);
        }

        [HttpPost]
        [Route("archive")]
        [ProducesResponseType(204)]
        [ProducesResponseType(409)]
        public IActionResult CreateArchive([FromBody] ArchiveCreationQuery query)
        {
            // Here the name comes from query.Name, while create reads it from
            // query.Simulation.Name.
            if (offlineSimulationService.IsDuplicateSimulationName(query.Name))
            {
                return Conflict(OfflineSimulationResource.DuplicateSimulationArchiveName);
            }

            offlineSimulationService.CreateArchive(query);
            return NoContent();
        }

        [HttpDelete]
        [Route("simulations")]
        public void DeleteSimulations([FromBody] int[] ids)
        {
            // DELETE reads the ids array from the request body rather than from the URL.
            offlineSimulationService.DeleteSimulations(ids);
        }

        [HttpGet]
        [Route("lock")]
        public void LockSimulation([FromQuery] int id)
        {
            // Locking and unlocking change state but are mapped to GET.
            offlineSimulationService.LockSimulation(id);
        }

        [HttpGet]
        [Route("unlock")]
        public void UnlockSimulation([FromQuery] int id)
        {
            offlineSimulationService.UnlockSimulation(id);
        }

        [HttpGet]
        [Route("simulationTemplates")]
        public List<EntityInfo> GetSimulationTemplates([FromQuery] int versionId)
        {
            return offlineSimulationRepository.GetSimulationTemplates(versionId);
        }

        [HttpGet]
        [Route("run")]
        public ActionResult<SimulationActionResult> StartSimulationRun([FromQuery] int id)
        {
            // The service result is always wrapped in 200. Any failure reported inside
            // SimulationActionResult does not change the status code.
            return Ok(offlineSimulationService.RunSimulation(id));
        }

        [HttpGet]
        [Route("cancel")]
        public ActionResult<SimulationActionResult> CancelSimulation([FromQuery] int id)
        {
            return Ok(offlineSimulationService.CancelSimulation(id));
        }

        [HttpGet]
        [Route("load")]
        public void LoadSimulation([FromQuery] int id)
        {
            visualizationManager.Load(id);
        }

        [HttpPost]
        [Route("unload")]
        public void UnloadSimulation([FromBody] int[] ids)
        {
            // Ids are unloaded one at a time in array order. If one Unload throws, the ids after
            // it are not unloaded. An empty array does nothing.
            foreach (int id in ids)
            {
                visualizationManager.Unload(id);
            }
        }

        [HttpGet]
        [Route("loaded")]
        public VisualizationSimulation[] Loaded()
        {
            return visualizationManager.GetLoadedSimulations().ToArray();
        }

        [HttpGet]
        [Route("simulationForms/{simulationId}")]
        public ActionResult<SimulationFormDetails> GetSimulationFormDetails(int simulationId)
        {
            return Ok(offlineSimulationService.GetSimulationFormDetails(simulationId));
        }

        [HttpGet]
        [Route("rainfalls")]
        public ActionResult<IReadOnlyCollection<Rainfall>> GetSimulationRainfalls(int versionId)
        {
            return Ok(offlineSimulationService.GetSimulationRainfalls(versionId));
        }
    }

    /// <summary>
    /// The request body for create wraps the simulation. A body without Simulation makes the
    /// duplicate-name check throw on query.Simulation.Name.
    /// </summary>
    public class SimulationCreationQuery
    {
        public OfflineSimulation Simulation { get; set; }
    }
}
