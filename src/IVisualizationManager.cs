/*
 * Loads and unloads simulations for visualization by id, and lists the ones currently loaded.
 */
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IVisualizationManager
    {
        void Load(int id);
        void Unload(int id);
        IEnumerable<VisualizationSimulation> GetLoadedSimulations();
    }
}
