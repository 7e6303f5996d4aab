/*
 * Archive-creation query that also carries the hydraulic event being archived.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class HydraulicEventArchiveCreationQuery : ArchiveCreationQuery
{
    public HydraulicEvent HydraulicEvent { get; set; }
}
