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
    public static IEnumerable<Quantity> LoadQuantities(
      IConfigurationRepository configurationRepository,
      IModelMetadata modelMetadata)
    {
      configurationRepository.GetEntities<Unit>(modelMetadata);
      return configurationRepository.GetEntities<Quantity>(modelMetadata);
    }

    public static IConfigurationRepository CreateConfigurationRepository(
      IOfflineSimulationRepository offlineSimulationRepository,
      IExecutionRepositoriesFactory executionRepositoriesFactory)
    {
      int? simulationId1 = InfluxAsyncQueryOptions.SimulationId;
      int simulationId2 = simulationId1.Value;
      OfflineSimulation simulation = offlineSimulationRepository.GetSimulation(simulationId2);
      if (simulation == null)
        return (IConfigurationRepository) null;
      ConfigurationVersion version = offlineSimulationRepository.GetVersion(simulation.ConfigurationVersionId);
      if (version == null)
        return (IConfigurationRepository) null;
      return executionRepositoriesFactory.CreateConfigurationRepository(version);
    }
  }
}
