/*
 * Holds a simulated day count alongside its maximum, both as doubles.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class OfflineSimulationMetrics
{
    #region Public Properties

    public double SimulatedDays { get; set; }

    public double MaximumSimulatedDays { get; set; }

    #endregion
}
