/*
 * Links an id to its rainfall entries; the array starts empty, not null.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class OfflineSimulationRainfall
{
    #region Public Properties

    public int Id { get; set; }

    public SimulationRainfall[] Rainfalls { get; set; } = [];

    #endregion
}
