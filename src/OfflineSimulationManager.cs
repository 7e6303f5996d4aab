using System;
using FendaVia.Em2s;
using FendaVia.Em2s.Simulation;
using FendaVia.Influx;

namespace FendaVia.Influx.OfflineSimulation
{
  public sealed class OfflineSimulationManager : IOfflineSimulationManager
  {
    private readonly IOfflineSimulationRepository simulationRepository;

    public OfflineSimulationManager(IOfflineSimulationRepository simulationRepository) => this.simulationRepository = simulationRepository;

    public IntervalTime GetSimulationPeriod(int simulationId)
    {
      OfflineSimulation simulation = this.GetOfflineSimulation(simulationId);
      return new IntervalTime(new DateTime?(simulation.Start), simulation.End);
    }

    public IntervalTime GetSimulationPeriodWithInitialization(int simulationId)
    {
      OfflineSimulation offlineSimulation = this.GetOfflineSimulation(simulationId);
      Guid? simulationTemplateId = offlineSimulation.SimulationTemplateId;
      if (!simulationTemplateId.HasValue)
        throw new NotFoundException($"SimulationTemplateId can't be null for simulation {simulationId}");
      IOfflineSimulationRepository simulationRepository = this.simulationRepository;
      int configurationVersionId = offlineSimulation.ConfigurationVersionId;
      simulationTemplateId = offlineSimulation.SimulationTemplateId;
      Guid templateId = simulationTemplateId.Value;
      string forms = "No simulation template matching identifier " + templateId.ToString() + " has been found";
      SimulationTemplate simulationTemplate = simulationRepository.GetSimulationTemplate(configurationVersionId, templateId) ?? throw new NotFoundException(forms);
      return new IntervalTime(new DateTime?(offlineSimulation.Start.Add(-simulationTemplate.Initialization)), offlineSimulation.End);
    }

    private OfflineSimulation GetOfflineSimulation(int simulationId) => this.simulationRepository.GetSimulation(simulationId) ?? throw new NotFoundException($"No simulation matching identifier {simulationId} has been found");
  }
}
