/*
 * Carries out the offline simulation operations behind the HTTP controller. These cover listing,
 * saving, partial updates, creation, duplication, archiving, locking, deletion, running,
 * cancelling and rainfall and form lookups. Run and cancel report their outcome through
 * SimulationActionResult instead of returning nothing.
 */
using FendaVia.Influx.OfflineSimulation.Controllers;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationService
    {
        IEnumerable<OfflineSimulationInfo> GetSimulations(bool isArchived);
        void SaveSimulation(OfflineSimulation simulation);
        void UpdateSimulationGeneral(OfflineSimulationGeneral simulation);
        void UpdateSimulationRainfalls(OfflineSimulationRainfall simulation);
        void UnsimulateSimulation(int simulationId);
        void CreateSimulation(SimulationCreationQuery query);
        void Duplicate(DuplicationQuery options);
        void CreateArchive(ArchiveCreationQuery options);
        void LockSimulation(int id);
        void UnlockSimulation(int id);
        void DeleteSimulations(IEnumerable<int> ids);
        SimulationActionResult RunSimulation(int id);
        SimulationActionResult CancelSimulation(int id);
        IReadOnlyCollection<Rainfall> GetSimulationRainfalls(int versionId);
        SimulationFormDetails GetSimulationFormDetails(int id);
        bool IsDuplicateSimulationName(string name);
        /// <summary>
        /// The controller reports this value together with the configured maximum number of days.
        /// </summary>
        double GetSimulatedDaysAmount();
        IEnumerable<OfflineSimulationInfo> GetHydraulicEventArchives(HydraulicEventArchivesQuery query);

    }
}
