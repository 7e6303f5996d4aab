/*
 * Gives read and write access to stored offline simulations and the configuration data they depend
 * on. The simulation calls get, duplicate, save, lock and unlock a simulation and return the
 * resulting object. The remaining calls work per configuration version, looking up templates,
 * creation information, project rainfalls, hydraulic event definitions and areas, or per
 * simulation, returning its data edit forms.
 */
using FendaVia.Influx.Entities.HydraulicEvent;
using System;
using System.Collections.Generic;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationRepository
    {
        IEnumerable<OfflineSimulation> GetAllSimulations();
        OfflineSimulation GetSimulation(int id);
        OfflineSimulation DuplicateSimulation(DuplicateSimulationParameters parameters);
        OfflineSimulation SaveSimulation(OfflineSimulation simulation);
        OfflineSimulation LockSimulation(int id);
        OfflineSimulation UnlockSimulation(int id);
        /// <summary>
        /// Unlike SaveSimulation, this returns nothing. It takes the simulation object and stores
        /// its state.
        /// </summary>
        void PersistSimulationState(OfflineSimulation simulation);
        OfflineSimulation GetOnlineSimulation();
        IEnumerable<ConfigurationVersion> GetVersions();
        ConfigurationVersion GetVersion(int versionId);
        SimulationTemplate GetSimulationTemplate(int versionId, Guid id);
        List<EntityInfo> GetSimulationTemplates(int versionId);
        InfluxSimulationCreationInformations GetCreationInformations(int versionId);
        IReadOnlyCollection<Rainfall> GetProjectRainfalls(int versionId);
        IEnumerable<DataEditForm> GetDataEditForms(int simulationId);
        /// <summary>
        /// Used by the controller before create and archive to decide whether to answer 409.
        /// </summary>
        bool IsDuplicateSimulationName(string name);
        IReadOnlyCollection<HydraulicEventDefinitionBase> GetAllDefinitions(ConfigurationVersion configurationVersion);
        IReadOnlyCollection<Area> GetAreas(ConfigurationVersion configurationVersion);
        /// <summary>
        /// The template id is nullable, so callers may pass no template.
        /// </summary>
        string GetTemplateName(int versionId, Guid? templateId);
    }
}
