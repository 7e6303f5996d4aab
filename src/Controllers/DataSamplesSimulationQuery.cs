/*
 * Request body for saving double samples: the target simulation id and the series to write, with
 * the series list initialized empty.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class DataSamplesSimulationQuery
{
    public DataSamplesSimulationQuery()
    {
        Series = new List<SimulationTimeSeriesDataSamples<double>>();
    }

    public int SimulationId { get; set; }
    public List<SimulationTimeSeriesDataSamples<double>> Series { get; set; }
}
