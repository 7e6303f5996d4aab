/*
 * Request model with a type, an id and a short step value, each marked as a data member for
 * serialization.
 */
using System.Runtime.Serialization;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class MoveSimulationTaskQuery
{
    public MoveSimulationTaskQuery()
    {
    }


    #region Public Properties

    [DataMember]
    public string? Type { get; set; }

    [DataMember]
    public Guid Id { get; set; }

    [DataMember]
    public short Step { get; set; }

    #endregion
}
