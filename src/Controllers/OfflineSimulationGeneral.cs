/*
 * Basic identifying fields of an offline simulation: id, name and description.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class OfflineSimulationGeneral
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}
