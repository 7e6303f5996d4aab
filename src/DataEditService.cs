/*
 * Looks up the data edit forms attached to an offline simulation's template. GetEditForms loads
 * the simulation, opens a configuration repository for the simulation's configuration version,
 * finds the template by id and returns its offline edit forms, and GetEditForm filters that result
 * by form id.
 */
using System;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.OfflineSimulation
{
    public class DataEditService : IDataEditService
    {
        public DataEditService(
            IOfflineSimulationRepository repository,
            OfflineSimulationContext context)
        {
            this.repository = repository;
            this.context = context;
        }

        public DataEditForm[] GetEditForms(int simulationId)
        {
            OfflineSimulation simulation = repository.GetSimulation(simulationId);
            if (simulation != null)
            {
                if (simulation.SimulationTemplateId.HasValue)
                {
                    ObjectCriteria criteria = new ObjectCriteria();
                    criteria.Types.Add(typeof(SimulationTemplate));
                    criteria.Types.Add(typeof(DataEditForm));

                    // The repository is opened for the configuration version stored on the
                    // simulation and disposed when the block ends, so the forms are copied into an
                    // array before leaving it.
                    using (IConfigurationRepository rep = context.CreateConfigurationRepository(simulation.ConfigurationVersionId))
                    {
                        IEntityBase[] items = rep.Get(criteria);
                        SimulationTemplate template = items.OfType<SimulationTemplate>().FirstOrDefault(e => e.Id == simulation.SimulationTemplateId.Value);
                        if (template != null)
                        {
                            return template.OfflineEditForms.ToArray();
                        }
                    }
                }
            }
            // Reached when the simulation is missing, has no template id, or its template is
            // absent from that version, so callers get an empty array rather than null.
            return new DataEditForm[0];
        }

        public DataEditForm GetEditForm(int simulationId, Guid formId)
        {
            // Returns null when no form matches, and each call loads all forms again.
            return GetEditForms(simulationId).FirstOrDefault(e => e.Id == formId);
        }

        private readonly IOfflineSimulationRepository repository;
        private readonly OfflineSimulationContext context;
    }
}
