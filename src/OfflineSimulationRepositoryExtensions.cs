using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
    public static class OfflineSimulationRepositoryExtensions
    {
        // Every simulation and archive that is not deleted (whatever its type).
        public static IEnumerable<OfflineSimulation> GetSimulationsAndArchives(this IOfflineSimulationRepository repository)
        {
            // Only the Deleted flag filters here. Archived, locked and every SimulationType are
            // kept, so the simulated-days quota counts them all.
            return repository.GetAllSimulations().Where(simulation => !simulation.Deleted);
        }

        // The template of that id in the configuration version of the online simulation.
        public static SimulationTemplate GetSimulationTemplateUsingOnlineConfigurationVersionId(this IOfflineSimulationRepository repository,
            ISimulationManager simulationManager, Guid templateId)
        {
            // The template is looked up in the default simulation's version, not in the version of
            // the simulation being duplicated.
            return repository.GetSimulationTemplate(simulationManager.GetDefault().VersionId, templateId);
        }
    }
}
