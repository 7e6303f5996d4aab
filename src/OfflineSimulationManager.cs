/*
 * Answers period queries for offline simulations from the repository, throwing NotFoundException
 * when a simulation or its template is missing.
 */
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
      // End may be null and is passed on as it is.
      return new IntervalTime(simulation.Start, simulation.End);
    }

    public IntervalTime GetSimulationPeriodWithInitialization(int simulationId)
    {
      OfflineSimulation offlineSimulation = this.GetOfflineSimulation(simulationId);
      Guid? simulationTemplateId = offlineSimulation.SimulationTemplateId;
      // A simulation without a template has no initialization span to apply, so this case is
      // reported as not found instead of falling back to the plain period.
      if (!simulationTemplateId.HasValue)
        throw new NotFoundException($"SimulationTemplateId can't be null for simulation {simulationId}");
      Guid templateId = simulationTemplateId.Value;
      SimulationTemplate simulationTemplate = this.simulationRepository.GetSimulationTemplate(offlineSimulation.ConfigurationVersionId, templateId) ?? throw new NotFoundException($"No simulation template matching identifier {templateId} has been found");
      // The start moves back by the template's initialization span. For example, a start of 06:00
      // with a two-hour initialization gives an interval from 04:00 to End.
      return new IntervalTime(offlineSimulation.Start.Add(-simulationTemplate.Initialization), offlineSimulation.End);
    }

    private OfflineSimulation GetOfflineSimulation(int simulationId) => this.simulationRepository.GetSimulation(simulationId) ?? throw new NotFoundException($"No simulation matching identifier {simulationId} has been found");
  }
}
