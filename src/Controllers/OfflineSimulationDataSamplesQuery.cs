/*
 * Names a simulation and the time series ids to read, using camel-case member names; the id list
 * starts empty, not null.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class OfflineSimulationDataSamplesQuery
{
    public OfflineSimulationDataSamplesQuery()
    {
        TimeSeriesIds = [];
    }


    #region Public Properties

    [DataMember(Name = "simulationId")]
    public int SimulationId { get; set; }

    [DataMember(Name = "timeSeriesIds")]
    public List<Guid> TimeSeriesIds { get; set; }

    #endregion
}
