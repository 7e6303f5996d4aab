/*
 * Static helpers that load configuration entities and build a configuration repository for the
 * simulation whose id is held in InfluxAsyncQueryOptions.
 */
using FendaVia.Em2s.Execution;
using System.Collections.Generic;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
  public static class OfflineSimulationConfigurationHelper
  {
    /// <summary>
    /// Units are requested before quantities, and only the quantities are returned.
    /// </summary>
    public static IEnumerable<Quantity> LoadQuantities(
      IConfigurationRepository configurationRepository,
      IModelMetadata modelMetadata)
    {
      configurationRepository.GetEntities<Unit>(modelMetadata);
      return configurationRepository.GetEntities<Quantity>(modelMetadata);
    }

    /// <summary>
    /// Looks up the simulation and then its configuration version, returning null as soon as either
    /// is missing, so callers must handle a null repository. The factory builds a repository for
    /// that version only when both exist.
    /// </summary>
    public static IConfigurationRepository CreateConfigurationRepository(
      IOfflineSimulationRepository offlineSimulationRepository,
      IExecutionRepositoriesFactory executionRepositoriesFactory)
    {
      OfflineSimulation simulation = offlineSimulationRepository.GetSimulation(InfluxAsyncQueryOptions.SimulationId.Value);
      if (simulation == null)
        return null;
      ConfigurationVersion version = offlineSimulationRepository.GetVersion(simulation.ConfigurationVersionId);
      if (version == null)
        return null;
      return executionRepositoriesFactory.CreateConfigurationRepository(version);
    }
  }
}
