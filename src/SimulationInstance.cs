/*
 * Groups a simulation with its proxy, visualization and application parts. Id and Name read
 * through Simulation, so they throw while Simulation is null.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    public class SimulationInstance
    {
        public int Id => Simulation.Id;

        public string Name => Simulation.Name;

        public OfflineSimulation Simulation { get; set; }

        public ReverseProxyOption ReverseProxy { get; set; }

        public VisualizationSimulation VisualizationSimulation { get; set; }

        public OfflineEm2sApplication Em2sApplication { get; set; }
    }
}
